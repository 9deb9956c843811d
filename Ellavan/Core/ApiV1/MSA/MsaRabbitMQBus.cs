/*
 * Connects one agent to a RabbitMQ broker through EasyNetQ's advanced API; it serves requests on
 * the agent's own queue and also sends requests that wait for replies. Reconnect, serialized by
 * LockReconnect and throttled, calls Stop and then Connect. Connect creates the bus and registers
 * the SendToMSA consumer, and it refuses to run while a bus exists, so Stop must come first. Each
 * incoming message is decrypted with MessageHelper and passed to the handler given to the
 * constructor, and the encrypted result is published to the message's ReplyTo queue. Emit works
 * the other way, matching the reply by correlation ID; bus calls are made under easyNetQLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EasyNetQ;
using EasyNetQ.Topology;
using Ellavan.Core.ApiV1.MSA.Entities.Exceptions;
using Newtonsoft.Json;
using ServiceStack;

namespace Ellavan.Core.ApiV1.MSA
{
    public class MsaRabbitMQBus
    {
        public IBus rabbitMqBus;
        
        /// <summary>
        /// Connect sets this before it creates the bus, so failed attempts also start the 15-second
        /// window. The default value lets the first Reconnect through.
        /// </summary>
        public DateTime LastReconnectAttempt;
        public string MsaIdentifier;
        /// <summary>
        /// Takes a decrypted request body and returns the response to send back.
        /// </summary>
        public Func<string, BaseMsaResponse> _consumerRequestHandler;
        
        /// <summary>
        /// An identifier of "abc_2" yields the queue name "MSA_abc_2_Requests".
        /// </summary>
        public static string GetQueueIdentifierFromMsaId(string MsaIdentifier)
        {
            return "MSA_" + MsaIdentifier + "_Requests";
        }

        readonly object easyNetQLock = new object();
        public object LockReconnect = new object();
        /// <summary>
        /// Holds one queue per registered operation. UnRegisterQueue removes the broker queue and
        /// the entry together.
        /// </summary>
        public Dictionary<MsaRegisteredOperation, IQueue> ConsumerQueues = new Dictionary<MsaRegisteredOperation, IQueue>();
        
        public MsaRabbitMQBus(Func<string, BaseMsaResponse> consumerRequestHandler)
        {
            _consumerRequestHandler = consumerRequestHandler;
        }

        public void Reconnect(string msaIdentifier, string rabbitMqServer)
        {
            lock (LockReconnect)
            {
                var now = DateTime.Now;
                // Reconnect attempts less than 15 seconds after the last Connect throw
                // ThrottleException instead of tearing down the bus.
                if (now > LastReconnectAttempt + new TimeSpan(0, 0, 15)) {
                    Stop();
                    Connect(msaIdentifier, rabbitMqServer);
                } else {
                    throw new ThrottleException();
                }
            }

        }

        private void Connect(string msaIdentifier, string rabbitMQServer)
        {
            if (string.IsNullOrWhiteSpace(msaIdentifier))
                throw new Exception("MsaIdentifier must not be null to Init a RabbitMq Consumer.");

            //Make sure that consume is not already running
            if (rabbitMqBus != null)
                throw new Exception("Consumer must be stopped before new Inits.");

            LastReconnectAttempt = DateTime.Now;
            MsaIdentifier = msaIdentifier;
            
            //Create a new connection because of multiple inits (after a stop for example).
            try {
                lock(easyNetQLock)
                    rabbitMqBus = RabbitHutch.CreateBus("host=" + rabbitMQServer + ";username=MSA;password=<password>");
            } catch (Exception ex) {
                throw new Exception("Error while connecting to Messaging System : " + ex.Message, ex);
            }

            //Initialize Queues for this Agent
            try {
                RegisterQueue(MsaRegisteredOperation.SendToMSA);
            } catch (Exception ex) {
                // Stop disposes the bus and clears rabbitMqBus, so a later Connect is not blocked
                // by the running-bus check.
                Stop();
                throw new Exception("Error while registering Queues : " + ex.Message, ex);
            }
        }

        private void RegisterQueue(MsaRegisteredOperation operation)
        {
            // For an existing entry, the old queue is deleted first. UnRegisterQueue removes the
            // key, and the indexer then adds it back with the new queue.
            if (ConsumerQueues.Keys.Contains(operation))
            {
                UnRegisterQueue(operation);
                ConsumerQueues[operation] = InitConsumer(operation);
            }
            else
            {
                ConsumerQueues.Add(operation, InitConsumer(operation));
            }
        }

        private void UnRegisterQueue(MsaRegisteredOperation operation)
        {
            if (!ConsumerQueues.TryGetValue(operation, out var queue))
                return;
            
            lock(easyNetQLock)
                rabbitMqBus.Advanced.QueueDelete(queue);
            
            ConsumerQueues.Remove(operation);
        }

        /// <summary>
        /// Méthode pour permettre d'initialiser un consumer sur une queue de MSA.
        /// </summary>
        private IQueue InitConsumer(MsaRegisteredOperation operation, bool test = true)
        {
            lock(easyNetQLock)
            {
                var queue = rabbitMqBus.Advanced.QueueDeclare(GetQueueIdentifierFromMsaId(MsaIdentifier), false, true, true);

                // Replies reuse the incoming properties, so the CorrelationId set by the sender
                // travels back unchanged, and that is what Emit matches on. Errors are logged and
                // not rethrown, so the consumer keeps running while that message gets no reply.
                rabbitMqBus.Advanced.Consume(queue, (_bytes, _properties, _info) =>
                {
                    try
                    {
                        var DecryptedMessageBody = MessageHelper.DecryptMessage(_bytes);
                        byte[] responseBodyBytes = MessageHelper.EncryptMessage(_consumerRequestHandler.Invoke(DecryptedMessageBody));

                        lock(easyNetQLock)
                            rabbitMqBus.Advanced.Publish(Exchange.GetDefault(), routingKey: _properties.ReplyTo, mandatory: false, properties: _properties, body: responseBodyBytes);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Log_RabbitMqConsumeErrors.txt", ex);
                    }
                });

                return queue;
            }
        }
        
        /// <summary>
        /// Sends an encrypted request to ToQueue and blocks until a reply whose correlation ID is
        /// the request's MessageID arrives on ResponseQueue, or until TimeoutMs elapses. On
        /// timeout, null is returned instead of an exception being thrown. Replies with other
        /// correlation IDs on the same queue are ignored.
        /// </summary>
        public T Emit<T>(IReturn<T> request, string ResponseQueue, string ToQueue, int TimeoutMs = 15000) where T : BaseMsaResponse, new()
        {
            var baseRequest = request as BaseMsaRequest;

            using (ManualResetEvent ResumeThreadEvent = new ManualResetEvent(false))
            {
                var MessageResponse = default(T);

                IQueue ExpectedQueue;
                lock(easyNetQLock)
                    ExpectedQueue = rabbitMqBus.Advanced.QueueDeclare(ResponseQueue, false, false, autoDelete: true);

                IDisposable consumer = null;
                try
                {
                    lock(easyNetQLock)
                    {
                        consumer = rabbitMqBus.Advanced.Consume(ExpectedQueue, (_bytes, _properties, _info) =>
                        {
                            if (_properties.CorrelationId == baseRequest.MessageID.ToString())
                            {
                                MessageResponse = Serialization.NewtonsoftSerializer.DeserializeFromString<T>(MessageHelper.DecryptMessage(_bytes));

                                ResumeThreadEvent.Set();
                            }
                        });

                        rabbitMqBus.Advanced.Publish(
                            Exchange.GetDefault(),
                            ToQueue,
                            false,
                            new MessageProperties
                            {
                                CorrelationId = baseRequest.MessageID.ToString(), 
                                ReplyTo = ResponseQueue
                            },
                            MessageHelper.EncryptMessage(baseRequest));
                    }

                    ResumeThreadEvent.WaitOne(TimeoutMs);
                    return MessageResponse;
                }
                catch (Exception ex)
                {
                    Logger.Log("Log_RabbitMqEmitErrors.txt", ex);
                    throw;
                }
                finally
                {
                    // Disposing the consumer stops listening whether the wait succeeded, timed out
                    // or failed, after which the broker may remove the auto-delete response queue.
                    consumer?.Dispose();
                }
            }
        }

        public void Stop()
        {
            // The keys are copied to a list first because UnRegisterQueue removes entries, which
            // would break enumeration of the live dictionary.
            foreach (var key in ConsumerQueues.Select((x) => x.Key).ToList())
            {
                UnRegisterQueue(key);
            }

            rabbitMqBus?.Dispose();
            rabbitMqBus = null;
        }
    }
}
