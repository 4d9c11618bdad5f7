// AltaviaGateNative.nativeFetch(url): GET via MainWindow.NativeFetch, buiten de browserlimieten om.
// Geeft een Promise met {type:'nativeFetchResult', id, ok, status, body, error?} van hetzelfde id.
var wachtend = {}, volgnr = 0;
window.chrome.webview.addEventListener('message', function(ev){
  var m = ev.data;
  if(!m || m.type !== 'nativeFetchResult' || !wachtend[m.id]) return;
  var klaar = wachtend[m.id];
  delete wachtend[m.id];
  klaar(m);
});
window.AltaviaGateNative.nativeFetch = function(url){
  return new Promise(function(klaar){
    var id = 'fetch-' + (++volgnr);
    wachtend[id] = klaar;
    window.chrome.webview.postMessage({type:'nativeFetch', id:id, url:url});
  });
};
