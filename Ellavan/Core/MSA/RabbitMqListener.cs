/*
 * Keeps a RabbitMQ connection for incoming MSA messages and hands each one to
 * ListenerHandler.Execute. Start tries the controller's endpoints in order until one accepts, then
 * starts a self-test timer. Every 45 seconds the timer reports whether a test message came back;
 * on failure the listener marks itself disconnected and tries the endpoints again. Connection
 * state goes to the tray through UpdateListenerStatus, and a successful server is reported to the
 * controller.
 */
using Ellavan.Core.ApiV1.MSA;
using Ellavan.Core.ApiV1.MSA.Entities.Exceptions;
using Ellavan.Core.ApiV1.MSA.Listeners;
using System;

namespace Ellavan.Core.MSA
{
    public class RabbitMqListener : IDisposable
    {
        /// <summary>
        /// Null until the first connection attempt decides; the tray uses null, true and false as
        /// three states.
        /// </summary>
        public bool? IsConnected;
        public bool? SelfMessageTestSuccessful;
        public string Server;
        public MsaRabbitMQBus msaRabbitMQBus;

        public RabbitMqListener()
        {
            // The bus is created here but does not connect until Start calls ConnectToAnyNode.
            msaRabbitMQBus = new MsaRabbitMQBus(receivedMessage => ListenerHandler.Execute(receivedMessage));
        }

        public void Start()
        {
            try
            {
                // Monitoring starts even if no endpoint accepted, so the timer keeps retrying
                // later.
                ConnectToAnyNode();
                InitMonitoringAndReconnection();
            }
            catch (Exception ex)
            {
                Logger.Log("Log_RabbiqMqStartup.txt", ex);
            }
        }

        private string ConnectToAnyNode()
        {
            try
            {
                // With endpoints [A, B, C], if A throws an ordinary error it is logged and B is
                // tried; if B succeeds, B is returned and C is never tried.
                foreach (var endPoint in MsaClient.Instance.MsaController.GetRabbitEndPoints())
                {
                    try
                    {
                        msaRabbitMQBus.Reconnect(MsaClient.Instance.MsaController.MsaIdentifier, endPoint);
                        ShowAsConnected(endPoint);
                        return endPoint;
                    }
                    catch (ThrottleException)
                    {
                        // A throttle leaves the current state as it is and stops the search, so
                        // later endpoints are not tried.
                        return null; // We don't want to swith connection for throtlling! it is not a bad route!
                    }
                    catch (Exception bad)
                    {
                        // Errors from Reconnect and from ShowAsConnected both land here, and the
                        // loop moves on to the next endpoint.
                        Logger.Log("Log_RabbitMqReconnections.txt", bad);  //Here are temporary connection errors...We expect not to find these eranyomr
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only when getting or enumerating the endpoints fails; the status shows
                // disconnected before the exception is rethrown.
                ShowAsDisconnected();
                throw ex;
            }
            // When every endpoint failed, the status is left unchanged and null is returned;
            // callers here ignore the result.
            return null; //We could not find a valid connectiopn to any end points
        }

        /// <summary>
        /// Local status is updated before Branetro is notified of the connected server.
        /// </summary>
        private void ShowAsConnected(string server)
        {
            IsConnected = true;
            Server = server;
            MsaClient.Instance.UpdateListenerStatus();
            //Making sure Branetro is informed we are now connected! 
            MsaClient.Instance.MsaController.NotifyBranetroOfSuccessfulConnection(server);
        }

        private void ShowAsDisconnected()
        {
            IsConnected = false;
            Server = null;
            MsaClient.Instance.UpdateListenerStatus();
        }

        private void InitMonitoringAndReconnection()
        {
            RabbitMqSelfTestTimer rabbitMqSelfTestTimer = new RabbitMqSelfTestTimer(msaRabbitMQBus);
            // The callback receives true when the self-test message came back within the period.
            rabbitMqSelfTestTimer.Start(new TimeSpan(0, 0, 45), (HasReceivedResponse) =>
            {
                // The tray is refreshed only when the result changes, not on every tick.
                if (SelfMessageTestSuccessful != HasReceivedResponse)
                {
                    SelfMessageTestSuccessful = HasReceivedResponse;
                    MsaClient.Instance.UpdateListenerStatus();
                }
                if (!HasReceivedResponse)
                {
                    // Disconnected is shown before reconnecting so the tray reflects the gap; a
                    // successful reconnect sets it back to connected.
                    ShowAsDisconnected();
                    ConnectToAnyNode();
                }
            });
        }

        public void Dispose()
        {
            msaRabbitMQBus.Stop();
        }
    }
}
