using Microsoft.Web.WebView2.WinForms;
using System;
using System.Text.Json;
using System.Windows.Forms;

namespace OBSARIX.VPN
{
    /// <summary>
    /// The native side of the page's VlessBridge plugin. On Windows the Capacitor web UI finds no
    /// native Capacitor, so the adapter script gives it one that posts calls to this class, which
    /// answers them and forwards the tunnel's events.
    /// </summary>
    public class WindowsVlessBridge
    {
        private static readonly JsonElement EmptyOptions = JsonDocument.Parse("{}").RootElement;

        private readonly Form _form;
        private readonly WebView2 _webView;
        private readonly SingBoxManager _singBoxManager;

        public WindowsVlessBridge(Form form, WebView2 webView, SingBoxManager singBoxManager)
        {
            _form = form;
            _webView = webView;
            _singBoxManager = singBoxManager;
            _singBoxManager.StatusChanged += OnStatusChanged;
        }

        /// <summary>
        /// Runs in every document before the page's own scripts.
        /// </summary>
        public static string GetCapacitorAdapterJs()
        {
            return @"(function () {
  var webview = window.chrome && window.chrome.webview;
  if (!webview) { return; }
  var nextId = 1;
  var pending = {};
  var listeners = {};

  function handle(eventName, callback, list) {
    var h = { remove: function () {
      var i = list.indexOf(callback);
      if (i >= 0) { list.splice(i, 1); }
      return Promise.resolve();
    } };
    // Capacitor's addListener returns a promise that is also the handle.
    var p = Promise.resolve(h);
    p.remove = h.remove;
    return p;
  }

  webview.addEventListener('message', function (e) {
    var msg = e.data;
    if (!msg) { return; }
    if (msg.callbackId !== undefined && pending[msg.callbackId]) {
      var call = pending[msg.callbackId];
      delete pending[msg.callbackId];
      if (msg.success) { call.resolve(msg.data); }
      else { call.reject(new Error((msg.error && msg.error.message) || 'VlessBridge error')); }
    } else if (msg.eventName) {
      (listeners[msg.eventName] || []).slice().forEach(function (cb) {
        try { cb(msg.data); } catch (err) { console.error(err); }
      });
    }
  });

  var VlessBridge = new Proxy({}, {
    get: function (_, name) {
      if (name === 'addListener') {
        return function (eventName, cb) {
          var list = listeners[eventName] || (listeners[eventName] = []);
          list.push(cb);
          return handle(eventName, cb, list);
        };
      }
      if (name === 'removeAllListeners') {
        return function () { listeners = {}; return Promise.resolve(); };
      }
      // Keeps the plugin from being taken for a promise when it is awaited.
      if (name === 'then' || typeof name !== 'string') { return undefined; }
      return function (options) {
        return new Promise(function (resolve, reject) {
          var callbackId = nextId++;
          pending[callbackId] = { resolve: resolve, reject: reject };
          webview.postMessage({ callbackId: callbackId, pluginId: 'VlessBridge', methodName: name, options: options || {} });
        });
      };
    }
  });

  var appListeners = [];
  window.addEventListener('appUrlOpen', function (e) {
    appListeners.slice().forEach(function (cb) { cb(e.detail); });
  });
  var App = {
    addListener: function (eventName, cb) {
      var list = eventName === 'appUrlOpen' ? appListeners : [];
      list.push(cb);
      return handle(eventName, cb, list);
    }
  };

  ['log', 'info', 'warn', 'error'].forEach(function (level) {
    var original = console[level].bind(console);
    console[level] = function () {
      original.apply(null, arguments);
      try {
        var message = Array.prototype.map.call(arguments, function (a) {
          if (typeof a === 'string') { return a; }
          if (a instanceof Error) { return a.stack || a.message; }
          try { return JSON.stringify(a); } catch (err) { return String(a); }
        }).join(' ');
        webview.postMessage({ type: 'console', level: level.toUpperCase(), message: message });
      } catch (err) { }
    };
  });

  window.Capacitor = {
    isNativePlatform: function () { return true; },
    getPlatform: function () { return 'windows'; },
    Plugins: { VlessBridge: VlessBridge, App: App }
  };
})();";
        }

        /// <summary>
        /// Takes every message the page posts. Never throws: a message it can't read is logged and
        /// dropped.
        /// </summary>
        public void HandleWebMessage(string json)
        {
            JsonElement root;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    root = doc.RootElement.Clone();
                }
            }
            catch (JsonException ex)
            {
                Logger.Bridge("Некорректный JSON от страницы: " + ex.Message, "WARN");
                return;
            }

            if (root.ValueKind == JsonValueKind.Object && GetString(root, "type") == "console")
            {
                Logger.Web(GetString(root, "message") ?? "", GetString(root, "level") ?? "LOG");
                return;
            }

            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("callbackId", out var callbackId)
                || GetString(root, "pluginId") != "VlessBridge"
                || GetString(root, "methodName") is not string methodName)
            {
                Logger.Bridge("Неизвестное сообщение от страницы, пропущено: " + json, "WARN");
                return;
            }

            var options = root.TryGetProperty("options", out var o) && o.ValueKind == JsonValueKind.Object ? o : EmptyOptions;
            // Options are not logged: the config carries the user's keys.
            Logger.Bridge($"Вызов {methodName} (callbackId {callbackId.GetRawText()})", "INFO");
            try
            {
                var data = Call(methodName, options);
                Post(new { callbackId, success = true, data });
            }
            catch (Exception ex)
            {
                Logger.Bridge($"Ошибка {methodName}: {ex.Message}", "ERROR");
                Post(new { callbackId, success = false, error = new { message = ex.Message } });
            }
        }

        private object? Call(string methodName, JsonElement options)
        {
            switch (methodName)
            {
                case "startTunnel":
                    if (!options.TryGetProperty("config", out var config) || config.ValueKind == JsonValueKind.Null)
                    {
                        throw new ArgumentException("Не передан config для sing-box");
                    }
                    _singBoxManager.StartTunnel(config.GetRawText(), IsTrue(options, "splitMode"));
                    return null;
                case "stopTunnel":
                    _singBoxManager.StopTunnel();
                    return null;
                case "getStatus":
                    return new { status = _singBoxManager.CurrentStatus, running = _singBoxManager.IsRunning };
                case "getStats":
                    return IsTrue(options, "rotate") ? _singBoxManager.Stats.Snapshot(false) : _singBoxManager.Stats.Peek();
                case "getLogs":
                    var maxChars = options.TryGetProperty("maxChars", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : 2000;
                    return new { logs = Logger.GetRecentSingBoxLogs(maxChars) };
                case "getDiagnosticLog":
                    return new { log = Logger.BuildDiagnosticLog() };
                default:
                    throw new NotSupportedException("Неизвестный метод VlessBridge: " + methodName);
            }
        }

        private void OnStatusChanged(string status, string label)
        {
            Post(new { eventName = "statusChanged", data = new { status, label } });
            // A run that ended closes its statistics period.
            if (status == "disconnected" || status == "error")
            {
                Post(new { eventName = "statsReport", data = _singBoxManager.Stats.Snapshot(true) });
            }
        }

        private void Post(object message)
        {
            var json = JsonSerializer.Serialize(message);
            void Send()
            {
                try
                {
                    _webView.CoreWebView2?.PostWebMessageAsJson(json);
                }
                catch (Exception ex)
                {
                    Logger.Bridge("Не удалось отправить сообщение странице: " + ex.Message, "WARN");
                }
            }

            try
            {
                if (_form.InvokeRequired)
                {
                    _form.BeginInvoke(new Action(Send));
                }
                else
                {
                    Send();
                }
            }
            catch (InvalidOperationException ex)
            {
                // The window is already gone at exit.
                Logger.Bridge("Окно закрыто, сообщение странице не отправлено: " + ex.Message, "WARN");
            }
        }

        private static string? GetString(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        private static bool IsTrue(JsonElement options, string name)
        {
            return options.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
        }
    }
}
