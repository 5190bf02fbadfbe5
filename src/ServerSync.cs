/*
 * Runs the settings handshake between client and server over routed RPCs. Register resets the sync
 * state, drops any server overrides and binds the request, config and refund handlers.
 * RequestFromServer then asks the server peer and starts a timer. The server answers in OnRequest
 * with a version line followed by the serialized settings, and the client's OnConfig applies that
 * body and marks sync done. Update, polled regularly, warns once if no answer has come within 15
 * seconds of the request.
 */
using UnityEngine;

namespace FireKeeper
{
    /// <summary>
    /// The server's settings are authoritative for every client. A connecting client asks the
    /// server for its snapshot; a server without the mod never answers, so the client warns the
    /// player after a timeout — the plugins are expected on both sides.
    /// </summary>
    internal static class ServerSync
    {
        private const string RpcRequest = "FireKeeper_Request";
        private const string RpcConfig = "FireKeeper_Config";
        internal const string RpcRefund = "FireKeeper_Refund";

        private static bool _synced;
        /// <summary>
        /// A value of -1 means no request is pending, which keeps Update silent.
        /// </summary>
        private static float _requestTime = -1f;
        private static bool _warned;

        internal static void Register()
        {
            _synced = false;
            _requestTime = -1f;
            _warned = false;
            Settings.ClearServer();
            // The state above is reset even when no routed RPC instance exists yet, though no
            // handler is bound then.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register(RpcRequest, new System.Action<long>(OnRequest));
            ZRoutedRpc.instance.Register<string>(RpcConfig, new System.Action<long, string>(OnConfig));
            ZRoutedRpc.instance.Register<string, int>(RpcRefund, Machine.OnRefund);
        }

        internal static void RequestFromServer()
        {
            // Only a connected client asks, since a server or host already holds the authoritative
            // settings.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) return;
            _synced = false;
            // Unscaled time keeps the 15-second timeout independent of the game's time scale.
            _requestTime = Time.unscaledTime;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcRequest);
        }

        internal static void Update()
        {
            if (_synced || _warned || _requestTime < 0f) return;
            if (Time.unscaledTime - _requestTime < 15f) return;
            _warned = true;
            FireKeeperPlugin.Log.LogWarning("Le serveur n'a pas répondu : il n'a probablement pas FireKeeper.");
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Lang.Get("server_no_mod"));
        }

        /// <summary>Server side: answer a newly connected client with the settings snapshot.</summary>
        private static void OnRequest(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // The first payload line is the version string and the rest is Settings.Serialize
            // output.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcConfig,
                FireKeeperPlugin.PluginVersion + "\n" + Settings.Serialize());
        }

        private static void OnConfig(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;   // host: settings already authoritative
            // Only the server peer's snapshot is authoritative; another client's is ignored.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid) return;
            payload = payload ?? string.Empty;
            int sep = payload.IndexOf('\n');
            // With no newline the whole payload is read as the version and the body is empty,
            // which clears every override.
            string version = sep < 0 ? payload : payload.Substring(0, sep);
            string body = sep >= 0 ? payload.Substring(sep + 1) : string.Empty;

            Settings.ApplyServer(body);
            _synced = true;
            FireKeeperPlugin.Debug("Réglages serveur reçus (version " + version + ").");
            // The body is applied before this check, so the server's values take effect even on a
            // version mismatch. The player only receives a message.
            if (version != FireKeeperPlugin.PluginVersion && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    string.Format(Lang.Get("version_mismatch"), version, FireKeeperPlugin.PluginVersion));
            }
        }
    }
}
