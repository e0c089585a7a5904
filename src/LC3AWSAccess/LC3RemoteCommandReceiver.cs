/*
 * Listens to an Amazon SQS queue for remote commands and raises an event for each command it
 * accepts. Start cancels any previous run and begins a background long-polling loop that signs in
 * with Cognito, finds the queue and receives up to ten messages at a time. Each message body is
 * read as JSON into the command data contracts, checked against its request time, and then
 * deleted. Accepted commands are posted to the SynchronizationContext captured by Start, so
 * handlers run on that thread. Stop cancels the loop and blocks until it has ended.
 */
using Amazon;
using Amazon.CognitoIdentity;
using Amazon.Runtime;
using Amazon.SQS;
using Amazon.SQS.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LC3AWSAccess
{
    class LC3RemoteCommandReceiver
    {
        /// <summary>
        /// Handlers get the parsed command. They are called through the context captured in Start,
        /// not on the polling thread.
        /// </summary>
        public delegate void RecvRemoteCommandHandler(object sender, LC3RemoteCommand command);
        public event RecvRemoteCommandHandler OnRecvRemoteCommand;

        private Task mPollingSQSTask = null;
        private CancellationTokenSource mTokenSourcePollingSQSTask = null;

        /// <summary>
        /// Stays true from Start until Stop clears the task. The loop only ends after cancellation,
        /// so it cannot finish on its own.
        /// </summary>
        public Boolean IsRunning()
        {
            return (mPollingSQSTask != null);
        }

        public void Start(string queueName)
        {
            // Stopping first means at most one polling loop runs per instance.
            Stop();

            mTokenSourcePollingSQSTask = new CancellationTokenSource();
            // Captured on the calling thread and used later by Post, so Start must run on a thread
            // that has a synchronization context, such as a UI thread.
            SynchronizationContext context = SynchronizationContext.Current;

            // Shared by every pass of the loop and reset by each Start. Any real request time is
            // later than this starting value, so the first command passes the ordering check.
            DateTime prevRequestTime = new DateTime(2000, 1, 1, 0, 0, 0);

            // StartNew with an async lambda returns a task of a task. Unwrap gives the inner task,
            // which finishes only when the loop exits, and Stop waits on that.
            mPollingSQSTask = Task.Factory.StartNew
            ( 
                async _ =>
                {
                    // Keep Polling until Cancelled
                    while ( mTokenSourcePollingSQSTask.IsCancellationRequested == false )
                    {
                        // A new client is built each time the outer loop restarts after an error.
                        // The finally block disposes the previous one first.
                        AmazonSQSClient sqsClient = null;
                        try
                        {
                            // Initialize the Amazon Cognito credentials, RegionEndpoint
                            CognitoAWSCredentials credentials = new CognitoAWSCredentials(LC3ApiClient.POOL_ID, RegionEndpoint.APNortheast1);

                            // Instantiate a client
                            sqsClient = new AmazonSQSClient(credentials, RegionEndpoint.APNortheast1);

                            // Create or Look Up Queue 
                            CreateQueueRequest request = new CreateQueueRequest { QueueName = queueName };
                            // CreateQueue returns the URL of an existing queue with the same name,
                            // so repeated restarts reuse one queue.
                            CreateQueueResponse response = sqsClient.CreateQueue(request);
                            string queueUrl = response.QueueUrl;

                            // ReceiveMessageRequest
                            ReceiveMessageRequest receiveMessageRequest = new ReceiveMessageRequest
                            {
                                QueueUrl = queueUrl,
                                MaxNumberOfMessages = 10,
                                VisibilityTimeout = 10,
                                WaitTimeSeconds = 20
                            };

                            // Runs until an exception. Cancellation escapes through
                            // ThrowIfCancellationRequested, and any other failure drops to the
                            // outer loop, which reconnects.
                            while (true)
                            {
                                // Cancellation is checked only between receives. The receive below
                                // gets an empty token, so Stop can wait up to the 20-second long
                                // poll.
                                mTokenSourcePollingSQSTask.Token.ThrowIfCancellationRequested();

                                Trace.WriteLine("★★★★★★★★ SQS Polling start! ★★★★★★★★");
                                ReceiveMessageResponse receiveMessageResponse = await sqsClient.ReceiveMessageAsync(receiveMessageRequest,
                                    new CancellationToken());
                                Trace.WriteLine("★★★★★★★★ SQS Polling finished! ★★★★★★★★");

                                DeleteMessageRequest deleteRequest = new DeleteMessageRequest();
                                deleteRequest.QueueUrl = queueUrl;
                                // Each message is deleted after it is handled, whether it was
                                // parsed, rejected or malformed, so none is delivered again.
                                // Anything not deleted within the 10-second visibility timeout
                                // reappears on the queue.
                                foreach (Message message in receiveMessageResponse.Messages)
                                {
                                    Trace.WriteLine(message.Body);

                                    using (MemoryStream jsonStream = new MemoryStream(Encoding.UTF8.GetBytes(message.Body)))
                                    {
                                        try
                                        {
                                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LC3RemoteCommand));
                                            LC3RemoteCommand command = (LC3RemoteCommand)serializer.ReadObject(jsonStream);

                                            // The result is compared with DateTime.UtcNow: a time
                                            // with a zone is turned into UTC, one without is taken as UTC.
                                            DateTime requestTime = DateTime.Parse(command.request_time, null, DateTimeStyles.AdjustToUniversal);
                                            // Stale commands are dropped. For example, a
                                            // request_time 400 seconds old gives 400 >= 300 and is
                                            // only logged. A missing request_time makes Parse
                                            // throw, and the inner catch below handles it.
                                            if ((DateTime.UtcNow - requestTime).TotalSeconds >= 300)
                                            {
                                                Trace.WriteLine("This commmand was sent before more than 300 seconds.");
                                            }
                                            else if (requestTime < prevRequestTime)
                                            {
                                                Trace.WriteLine("This commmand was sent before the previouse commmand .");
                                            }
                                            else
                                            {
                                                prevRequestTime = requestTime;

                                                // Post is asynchronous, so polling goes on without
                                                // waiting for the handlers. Each iteration's command
                                                // is a new variable, so the closure sees the right
                                                // one.
                                                context.Post(new SendOrPostCallback(state =>
                                                {
                                                    this.OnRecvRemoteCommand?.Invoke(this, command);
                                                }), null);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine("Fail to parse RemoteCommand!! " + ex.Message);
                                        }
                                    }

                                    // If the delete throws, the outer catch logs it and the loop
                                    // reconnects.
                                    deleteRequest.ReceiptHandle = message.ReceiptHandle;
                                    sqsClient.DeleteMessage(deleteRequest);
                                }
                            }
                        }
                        catch (OperationCanceledException ex)
                        {
                            Trace.WriteLine(ex.Message);
                            // Cancellation Requested! Just break!
                            break;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure, such as a network, credential or queue error, is
                            // logged and the outer loop retries right away.
                            Trace.WriteLine(ex.Message);
                        }
                        finally
                        {
                            sqsClient?.Dispose();
                        }
                    }

                    Trace.WriteLine("Exit Polling SQS thread!!");
                }, 
                mTokenSourcePollingSQSTask.Token 
            ).Unwrap();
        }


        /// <summary>
        /// Blocks the caller, checking every 100 ms, until the polling task has completed. This can
        /// take as long as the current receive call.
        /// </summary>
        public void Stop()
        {
            if (mPollingSQSTask != null)
            {
                // キャンセルリクエストを送信して、終了を待つ
                mTokenSourcePollingSQSTask.Cancel(true);

                while (mPollingSQSTask.IsCompleted == false)
                {
                    Thread.Sleep(100);
                    Trace.WriteLine("wait for terminate polling sqs thread...");
                }

                Trace.WriteLine("Polling SQS Thread is terminated!!");
                mPollingSQSTask = null;
            }
        }

        [DataContract]
        public class LC3RemoteCommandActionParamSendData
        {
            /// <summary>
            /// The field below holds the raw "type" string from the JSON, and DataType maps it to
            /// this enum.
            /// </summary>
            public enum DATA_TYPE
            {
                UNKNOWN,
                SOUND
            }

            [DataMember]
            public string id { get; set; }

            [DataMember]
            public string type { get; set; }

            public DATA_TYPE DataType
            {
                get
                {
                    // The match is exact and case-sensitive. Only "sound" maps to SOUND, and
                    // anything else, including null, gives UNKNOWN.
                    if (type == null)
                    {
                        return DATA_TYPE.UNKNOWN;
                    }
                    else if (type == "sound")
                    {
                        return DATA_TYPE.SOUND;
                    }
                    else
                    {
                        return DATA_TYPE.UNKNOWN;
                    }
                }
            }
        }

        [DataContract]
        public class LC3RemoteCommandActionParamRequestRegisterApp
        {
            [DataMember]
            public string name { get; set; }

            [DataMember]
            public string platform { get; set; }

            [DataMember]
            public bool register { get; set; }
        }

        [DataContract]
        public class LC3RemoteCommandActionParamStartLiveView
        {
            [DataMember]
            public int view_size_w { get; set; }

            [DataMember]
            public int view_size_h { get; set; }

            [DataMember]
            public bool oneshot { get; set; }

            [DataMember]
            public int view_span_ms { get; set; }

            [DataMember]
            public int liveview_time_ms { get; set; }
        }

        [DataContract]
        public class LC3RemoteCommandActionParamDeviceSignIn
        {
            [DataMember]
            public string platform { get; set; }

            [DataMember]
            public string sns_endpoint_arn { get; set; }
        }

        /// <summary>
        /// Member names match the JSON keys. Keys missing from a message leave nulls, zeros or
        /// false, so the action_param objects are null unless the message includes them.
        /// </summary>
        [DataContract]
        public class LC3RemoteCommand
        {
            public enum ACTION_TYPE
            {
                UNKNOWN,
                START_LIVEVIEW,
                STOP_LIVEVIEW,
                START_MONITORING,
                STOP_MONITORING,
                EXEC_MANUAL_CAPTURE,
                STOP_REC,
                REQUEST_REGHISTER_APP,
                SEND_DATA,
                DEVICE_SIGNIN
            }

            [DataMember]
            public string action { get; set; }

            [DataMember]
            public string app_id { get; set; }

            [DataMember]
            public string request_time { get; set; }

            [DataMember]
            public int camera_no { get; set; }

            [DataMember]
            public LC3RemoteCommandActionParamStartLiveView action_param_start_liveview { get; set; }

            [DataMember]
            public LC3RemoteCommandActionParamRequestRegisterApp action_param_request_register_app { get; set; }

            [DataMember]
            public LC3RemoteCommandActionParamSendData action_param_send_data { get; set; }

            [DataMember]
            public LC3RemoteCommandActionParamDeviceSignIn action_param_device_signin { get; set; }

            /// <summary>
            /// Compares the action string with each known value, exactly and case-sensitively.
            /// Unrecognised or missing actions give UNKNOWN instead of an error.
            /// </summary>
            public ACTION_TYPE ActionType
            {
                get
                {
                    if (action == null)
                    {
                        return ACTION_TYPE.UNKNOWN;
                    }
                    else if (action == "start_liveview")
                    {
                        return ACTION_TYPE.START_LIVEVIEW;
                    }
                    else if (action == "stop_liveview")
                    {
                        return ACTION_TYPE.STOP_LIVEVIEW;
                    }
                    else if (action == "start_monitoring")
                    {
                        return ACTION_TYPE.START_MONITORING;
                    }
                    else if (action == "stop_monitoring")
                    {
                        return ACTION_TYPE.STOP_MONITORING;
                    }
                    else if (action == "exec_manual_capture")
                    {
                        return ACTION_TYPE.EXEC_MANUAL_CAPTURE;
                    }
                    else if (action == "stop_rec")
                    {
                        return ACTION_TYPE.STOP_REC;
                    }
                    else if (action == "request_register_app")
                    {
                        return ACTION_TYPE.REQUEST_REGHISTER_APP;
                    }
                    else if (action == "send_data")
                    {
                        return ACTION_TYPE.SEND_DATA;
                    }
                    else if (action == "device_signin")
                    {
                        return ACTION_TYPE.DEVICE_SIGNIN;
                    }
                    else
                    {
                        return ACTION_TYPE.UNKNOWN;
                    }
                }
            }
        }

        Dictionary<int, LC3LiveViewClient> mLiveViewClients = new Dictionary<int, LC3LiveViewClient>();
    }
}
