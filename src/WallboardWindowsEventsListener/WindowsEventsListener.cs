/*
 * Bridges Windows session events to a Node host and an HTTP listener. Invoke subscribes two static
 * handlers to SystemEvents, stores the Node callback, server URL and form fields in static fields,
 * then notifies Node once and returns its reply. When a session ends or switches, the handlers
 * POST the stored fields to the URL and print any WebException. A switch first sets p_user_status
 * to "3" and afterwards forwards the reason to Node. The handlers read the static state, so Invoke
 * must run first.
 */
using System;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace windowsEventsListener
{
    //Extension method to convert Dictionary to NameValueCollection
    static class DictionaryExtension {
        /// <summary>
        /// Copies each pair into a new collection via ToString on key and value; a null value stays
        /// null, so {"a": 5, "b": null} gives a="5" and b=null.
        /// </summary>
        public static NameValueCollection ToNameValueCollection<TKey, TValue>(this IDictionary<TKey, TValue> dict) {
            NameValueCollection nameValueCollection = new NameValueCollection();
            foreach (KeyValuePair<TKey, TValue> keyValuePair in dict) {
                string value = null;
                if (keyValuePair.Value != null)
                    value = keyValuePair.Value.ToString();

                nameValueCollection.Add(keyValuePair.Key.ToString(), value);
            }
            return nameValueCollection;
        }
    }
    
    public class Startup
    {
        public async Task<object> Invoke(dynamic input)
        {
            SystemEvents.SessionEnding += new
            SessionEndingEventHandler(SystemEvents_SessionEnding);

            SystemEvents.SessionSwitch += new
            SessionSwitchEventHandler(SystemEvents_SessionSwitch);

            callBackToNode = (Func<object, Task<object>>)input.callBackToNode; //async function for Node intercommunication
            serverUrl = input.serverUrl; //url (listener script) will be called with params
            IDictionary<string, Object> postDataDict = (IDictionary<string, Object>)input.postData; //has to be IDictionary<String,Object>
            postData = postDataDict.ToNameValueCollection(); //extension method defined above

            var data = new { message = "windowsEventsListener" };
            // The reply is unboxed to int, so Node must return a value that arrives as a boxed int
            // or this cast throws.
            int nodeResult = (int)await callBackToNode(data);

            return nodeResult;
        }


        public static Func<object, Task<object>> callBackToNode;
        public static string serverUrl;
        public static NameValueCollection postData;

        public static string myWindowsMessage = "none";
        public static string myPreviousWindowsMessage = "none";
        public static void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            myWindowsMessage = "Session ending.";
            
            //call http server        
            try {
            using (WebClient wc = new WebClient())
            {
            // UploadValues sends the collection as form-urlencoded fields and blocks until the
            // server answers.
            wc.UploadValues(serverUrl, "POST", postData);
            }            
            } catch (WebException ex) {
                Console.WriteLine(ex.Message);
            }
        }

        public static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            Console.WriteLine("SessionSwitch with Reason: {0}", e.Reason);
            myWindowsMessage = "SessionSwitch.";            
            var data = new { message = e.Reason };

            //change postData to desired user status: "Away"
            postData.Set("p_user_status", "3");
        
            //call http server
            try {
            // The status change above is made on the shared postData, so it persists into every
            // later post, including the session-ending one.
            using (WebClient wc = new WebClient())
            {
                wc.UploadValues(serverUrl, "POST", postData);
            }
            } catch (WebException ex) {
                Console.WriteLine(ex.Message);
            }
            
            // The returned task is not awaited, so the handler returns without waiting for Node.
            callBackToNode(data);
        }
    }
}
