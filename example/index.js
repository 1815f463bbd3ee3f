// The host's part: loads the library in-process through edge-js, as the wallboard app does.
const path = require('path');
const invoke = require('edge-js').func({
  assemblyFile: path.join(__dirname, '../src/WallboardWindowsEventsListener/bin/Debug/net48/WallboardWindowsEventsListener.dll'),
  typeName: 'windowsEventsListener.Startup',
  methodName: 'Invoke'
});
invoke({
  callBackToNode: (data, callback) => { console.log(data); callback(null, 1); },
  serverUrl: process.argv[2] || 'http://127.0.0.1:8080/listener.php',
  postData: { p_user: 'wallboard', p_user_status: '1' }
}, (error, result) => {
  if (error) throw error;
  console.log('Invoke returned', result);
  setInterval(() => {}, 1 << 30);
});
