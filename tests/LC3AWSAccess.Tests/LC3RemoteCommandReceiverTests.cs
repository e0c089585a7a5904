/*
 * Drives the receiver end to end against a fresh SQS queue, with one MotoServer fixture shared by
 * the class's tests. The test thread plays the caller: it installs a context that runs posted
 * callbacks only when the test asks, then sends five bodies. It checks which commands arrive and
 * in what order, that the queue empties, and how Start and Stop end the polling loop. Trace
 * listeners, the synchronization context and TZ are process-wide, so each is saved first and
 * restored in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Amazon.SQS;
using Amazon.SQS.Model;
using Xunit;
using static LC3AWSAccess.LC3RemoteCommandReceiver;

namespace LC3AWSAccess.Tests
{
    public class LC3RemoteCommandReceiverTests : IClassFixture<MotoServer>
    {
        // The caller's context: what the receiver posts waits here until the test thread runs it.
        class QueueSynchronizationContext : SynchronizationContext
        {
            readonly BlockingCollection<Action> mPosted = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                mPosted.Add(() => d(state));
            }

            /// <summary>
            /// Runs at most one posted callback on the calling thread; returns false, running
            /// nothing, if none arrives within the timeout.
            /// </summary>
            public bool RunNext(TimeSpan timeout)
            {
                Action posted;
                if (!mPosted.TryTake(out posted, timeout))
                {
                    return false;
                }
                posted();
                return true;
            }
        }

        class RecordingTraceListener : TraceListener
        {
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            /// <summary>
            /// Both overrides enqueue the message whole, so the assertions compare exact trace
            /// messages.
            /// </summary>
            public override void Write(string message)
            {
                Lines.Enqueue(message);
            }

            public override void WriteLine(string message)
            {
                Lines.Enqueue(message);
            }
        }

        [Fact]
        public void FreshCommandsArriveInOrderOnTheCallersContextAndEveryMessageIsDeleted()
        {
            // A queue name unique to each run keeps messages from other runs out.
            string queueName = "lc3-remote-" + Guid.NewGuid().ToString("N");
            RecordingTraceListener trace = new RecordingTraceListener();
            QueueSynchronizationContext context = new QueueSynchronizationContext();
            SynchronizationContext callersContext = SynchronizationContext.Current;
            string callersTimeZone = Environment.GetEnvironmentVariable("TZ");
            LC3RemoteCommandReceiver receiver = new LC3RemoteCommandReceiver();
            List<LC3RemoteCommand> received = new List<LC3RemoteCommand>();
            receiver.OnRecvRemoteCommand += (sender, command) => received.Add(command);
            Trace.Listeners.Add(trace);
            SynchronizationContext.SetSynchronizationContext(context);
            // A machine west of UTC, where a request_time read as local time looks hours old.
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            // Clears the cached local zone so TimeZoneInfo.Local is read again from the new TZ.
            TimeZoneInfo.ClearCachedData();
            try
            {
                receiver.Start(queueName);

                AmazonSQSClient sqsClient = new AmazonSQSClient(Amazon.RegionEndpoint.APNortheast1);
                string queueUrl = sqsClient.CreateQueue(queueName).QueueUrl;
                DateTime now = DateTime.UtcNow;
                // The "s" format has no zone suffix, so bodies append Z where the time is marked
                // as UTC and leave it off to test zoneless times.
                Func<int, string> secondsAgo = seconds => now.AddSeconds(-seconds).ToString("s");
                // Only the first two bodies may be delivered. The second is fresh but zoneless, so
                // with TZ west of UTC it passes only if read as UTC. The 301- and 60-second-old
                // bodies and the non-JSON body must be dropped.
                foreach (string body in new[]
                {
                    "{\"action\":\"start_liveview\",\"camera_no\":2,\"app_id\":\"app-1\",\"request_time\":\"" + secondsAgo(0) + "Z\"," +
                        "\"action_param_start_liveview\":{\"view_size_w\":640,\"view_size_h\":480,\"liveview_time_ms\":10000}}",
                    "{\"action\":\"send_data\",\"camera_no\":2,\"request_time\":\"" + secondsAgo(0) + "\"," +
                        "\"action_param_send_data\":{\"id\":\"d-1\",\"type\":\"sound\"}}",
                    "{\"action\":\"stop_rec\",\"camera_no\":2,\"request_time\":\"" + secondsAgo(301) + "Z\"}",
                    "{\"action\":\"stop_liveview\",\"camera_no\":2,\"request_time\":\"" + secondsAgo(60) + "\"}",
                    "not json"
                })
                {
                    sqsClient.SendMessage(queueUrl, body);
                }

                // Runs posted callbacks until two commands arrive or 30 seconds pass with nothing
                // posted.
                while (received.Count < 2 && context.RunNext(TimeSpan.FromSeconds(30)))
                {
                }
                GetQueueAttributesRequest attributesRequest = new GetQueueAttributesRequest(queueUrl, new List<string> { "All" });
                // Polls every 200 ms until no message is visible or in flight, meaning all five,
                // dropped ones included, were deleted; fails after 30 seconds.
                for (DateTime deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
                {
                    GetQueueAttributesResponse attributes = sqsClient.GetQueueAttributes(attributesRequest);
                    if (attributes.ApproximateNumberOfMessages + attributes.ApproximateNumberOfMessagesNotVisible == 0)
                    {
                        break;
                    }
                    Assert.True(DateTime.UtcNow < deadline, "messages are left in the queue");
                }
                // Drains anything posted late without waiting, so an extra delivery would raise
                // the count above 2 and fail the next assertion.
                while (context.RunNext(TimeSpan.Zero))
                {
                }

                Assert.Equal(2, received.Count);
                Assert.Equal(LC3RemoteCommand.ACTION_TYPE.START_LIVEVIEW, received[0].ActionType);
                Assert.Equal(2, received[0].camera_no);
                Assert.Equal("app-1", received[0].app_id);
                Assert.Equal(480, received[0].action_param_start_liveview.view_size_h);
                Assert.Equal(LC3RemoteCommand.ACTION_TYPE.SEND_DATA, received[1].ActionType);
                Assert.Equal(LC3RemoteCommandActionParamSendData.DATA_TYPE.SOUND, received[1].action_param_send_data.DataType);

                // A second Start, made while the first loop waits in a long poll, ends that loop before it returns.
                receiver.Start(queueName);
                // Exactly one exit line so far: the first loop has ended and the second still
                // runs.
                Assert.Single(trace.Lines, line => line == "Exit Polling SQS thread!!");

                receiver.Stop();

                Assert.False(receiver.IsRunning());
                // Stop ends the second loop, which adds the second exit line.
                Assert.Equal(2, trace.Lines.Count(line => line == "Exit Polling SQS thread!!"));
            }
            finally
            {
                receiver.Stop();
                SynchronizationContext.SetSynchronizationContext(callersContext);
                Environment.SetEnvironmentVariable("TZ", callersTimeZone);
                TimeZoneInfo.ClearCachedData();
                Trace.Listeners.Remove(trace);
            }
        }
    }
}
