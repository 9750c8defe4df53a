/*
 * Connects to a SignalR hub called "bridgeservice" at the given URL and serves one database id
 * through it. The constructor builds the connection and subscribes to "PushCommand". Start then
 * opens the connection and registers the database id. Each pushed command is deserialized and
 * answered with a result that carries the same CommandId, sent back to the caller's connection id.
 * PushEvent sends events out under the database id, and Dispose closes the connection.
 */
using Prisanix.Services;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using NiL.JS.Core;
using System;

namespace Prisanix.Server.Exchange
{
    public class BridgeServer : IDisposable
    {
        private bool _disposed;

        KAppContext _ctx;
        string _dataBaseId;
        HubConnection _bridgeConnection;
        IHubProxy _bridgeHubProxy;

        public BridgeServer(KAppContext context, string dataBaseId, string url)
        {
            _ctx = context;
            _dataBaseId = dataBaseId;
            _bridgeConnection = new HubConnection(url);
            _bridgeHubProxy = _bridgeConnection.CreateHubProxy("bridgeservice");
            // The handler is attached here, before Start, so commands that arrive as soon as the
            // hub connects are not dropped.
            _bridgeHubProxy.On<string, string>("PushCommand",
                BridgeServer_PushCommand);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            // On the finalizer path the connection is left alone, since it may already have been
            // finalized.
            if (disposing)
            {
                _bridgeConnection.Dispose();
            }
            _disposed = true;
        }

        ~BridgeServer()
        {
            Dispose(false);
        }

        public void Start()
        {
            // This blocks until the connection is open. The Register call after it is not awaited,
            // so Start can return before registration finishes.
            _bridgeConnection.Start().Wait();
            _bridgeHubProxy.Invoke("Register", _dataBaseId);
        }

        private void BridgeServer_PushCommand(string connectionId, string jsonCommand)
        {
            CommandBridgeData cmdData = JsonConvert.DeserializeObject<CommandBridgeData>(jsonCommand);
            ResultBridgeData resultData = new ResultBridgeData();
            resultData.CommandId = cmdData.CommandId;
            // Any other command name gets a result that holds only the CommandId.
            if (cmdData.CommandName == "PushEvent")
            {
                resultData.ResultData = cmdData.CommandData;
            }

            PushResult(connectionId, resultData);
        }

        private void PushResult(string connectionId, ResultBridgeData data)
        {
            string jsonData = JsonConvert.SerializeObject(data);
            _bridgeHubProxy.Invoke("PushResult", connectionId, jsonData);
        }

        public void PushEvent(EventBridgeData data)
        {
            string jsonData = JsonConvert.SerializeObject(data);
            _bridgeHubProxy.Invoke("PushEvent", _dataBaseId, jsonData);
        }
    }
}
