/*
 * Repeatedly checks that the bus can send a ping through its own monitoring route, and reports the
 * result to a callback. Start runs one check at once on the thread pool, then a timer repeats the
 * check. Each tick stops the timer while its check runs and restarts it afterwards, so the
 * interval is measured from the end of the previous check.
 */
using System;
using System.Threading.Tasks;

namespace Ellavan.Core.ApiV1.MSA
{
    class RabbitMqSelfTestTimer
    {
        public Action<bool> IsConnectedCallback { get; set; }
        public MsaRabbitMQBus MsaRabbitMQBus { get; set; }

        public RabbitMqSelfTestTimer(MsaRabbitMQBus msaRabbitMQBus)
        {
            MsaRabbitMQBus = msaRabbitMQBus;
        }

        public void Start(TimeSpan interval, Action<bool> isConnectedCallback)
        {
            IsConnectedCallback = isConnectedCallback;

            // Checking function run once at start

            Task.Run(() => IsConnectedCallback(TryMessageItSelf()));

            // The interval must be positive, because System.Timers.Timer rejects zero or negative
            // milliseconds.
            var timer = new System.Timers.Timer(interval.TotalMilliseconds);
            timer.Elapsed += async (sender, e) =>
            {
                timer.Stop();
                try
                {
                    await Task.Run(() => IsConnectedCallback(TryMessageItSelf()));
                }
                catch(Exception) { }
                timer.Start();
            };
            timer.Start();
        }

        private bool TryMessageItSelf()
        {
            if (MsaRabbitMQBus == null)
            {
                return false;
            }

            try
            {
                // Returns false when the bus is missing, the reply is null or any exception
                // occurs; the name passed is "MSA_" plus the bus identifier plus "_Monitoring".
                return MsaRabbitMQBus.
                    Emit<PingMsaResponse>(
                        new PingMSARequest(),
                        "MSA_" + MsaRabbitMQBus.MsaIdentifier + "_Monitoring",
                        Ellavan.Core.ApiV1.MSA.MsaRabbitMQBus.GetQueueIdentifierFromMsaId(MsaRabbitMQBus.MsaIdentifier),
                        4000)?.IsGood ?? false;
            }
            catch { return false; }
        }
    }
}
