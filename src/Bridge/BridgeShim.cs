using System.Text.Json;

namespace ScanStation.Bridge;

/// <summary>
/// The page's half of the bridge, run in every document before the page's own scripts. It defines
/// <c>window.marksmanScanStation</c> only on an allowed origin inside the engine, so a foreign page
/// never sees a way to reach the scanner. Each call posts <c>{id, method, params}</c> and returns a
/// promise that the reply with the same id settles; events go to the handlers given to onEvent.
/// </summary>
public static class BridgeShim
{
    /// <summary>Read by the page and by the smoke run, so a page can tell which bridge it has.</summary>
    public const int Version = 1;

    public static string Build(IEnumerable<string> origins) => $$"""
        (() => {
          const origins = {{JsonSerializer.Serialize(origins)}};
          if (!origins.includes(location.origin) || !window.chrome || !window.chrome.webview) return;
          const webview = window.chrome.webview;
          const pending = new Map();
          const handlers = [];
          let next = 0;
          webview.addEventListener('message', e => {
            const m = e.data;
            if (!m || typeof m !== 'object') return;
            if ('event' in m) { handlers.forEach(h => h(m)); return; }
            const call = pending.get(m.id);
            if (!call) return;
            pending.delete(m.id);
            if ('error' in m) call.reject(new Error(m.error)); else call.resolve(m.result);
          });
          const send = (method, params) => new Promise((resolve, reject) => {
            const id = ++next;
            pending.set(id, { resolve, reject });
            webview.postMessage({ id, method, params });
          });
          window.marksmanScanStation = Object.freeze({
            version: {{Version}},
            listScanners: () => send('listScanners', {}),
            start: (scannerId, discipline) => send('start', { scannerId, discipline }),
            stop: () => send('stop', {}),
            onEvent: handler => { handlers.push(handler); },
          });
        })();
        """;
}
