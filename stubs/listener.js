// Stand-in for the wallboard server's listener script: prints what is posted to it.
const http = require('http');
http.createServer((req, res) => {
  let body = '';
  req.on('data', chunk => body += chunk);
  req.on('end', () => {
    console.log(req.method, req.url, Object.fromEntries(new URLSearchParams(body)));
    res.end('OK');
  });
}).listen(process.env.PORT || 8080, '127.0.0.1');
