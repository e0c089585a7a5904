/*
 * Starts a remote command receiver on the queue named by the first argument and prints each
 * command it raises, while the main thread runs whatever is posted to a custom synchronization
 * context. A background task waits for Enter, then posts the stop to that context. Stop and
 * Complete therefore run on the main thread after any earlier posted work, and Complete ends the
 * Run loop so Main can return.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using static LC3AWSAccess.LC3RemoteCommandReceiver;

namespace LC3AWSAccess.Example
{
    // Receives remote commands from the SQS queue named by the first argument and prints them,
    // until Enter is pressed.
    class Program
    {
        // The main thread's context, as a WinForms or WPF caller has one: what is posted to it
        // runs on the main thread, in Run.
        class MainThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Thread-safe queue: any thread may Post while Run blocks on the main thread waiting
            /// for work.
            /// </summary>
            readonly BlockingCollection<Action> mPosted = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                mPosted.Add(() => d(state));
            }

            public void Run()
            {
                // Blocks until an action is added or adding is completed; after Complete, actions
                // already queued still run before the loop ends.
                foreach (Action posted in mPosted.GetConsumingEnumerable())
                {
                    posted();
                }
            }

            public void Complete()
            {
                // Once adding is completed, a later Post throws InvalidOperationException from the
                // collection's Add.
                mPosted.CompleteAdding();
            }
        }

        static void Main(string[] args)
        {
            // With no arguments this throws IndexOutOfRangeException before anything starts.
            string queueName = args[0];
            Trace.Listeners.Add(new ConsoleTraceListener());
            MainThreadContext context = new MainThreadContext();
            // Installed before the receiver is created and started, so anything that reads
            // SynchronizationContext.Current during Start sees this context.
            SynchronizationContext.SetSynchronizationContext(context);

            LC3RemoteCommandReceiver receiver = new LC3RemoteCommandReceiver();
            receiver.OnRecvRemoteCommand += (sender, command) => Print(command);
            receiver.Start(queueName);
            Console.WriteLine("Receiving remote commands from " + queueName + ". Press Enter to stop.");

            Task.Run(() =>
            {
                Console.ReadLine();
                context.Post(state =>
                {
                    receiver.Stop();
                    context.Complete();
                }, null);
            });
            context.Run();
            Console.WriteLine("Stopped.");
        }

        static void Print(LC3RemoteCommand command)
        {
            Console.WriteLine("Command: action={0} ActionType={1} camera_no={2} app_id={3} request_time={4}",
                command.action, command.ActionType, command.camera_no, command.app_id, command.request_time);
            // Only the non-null param objects are printed, each with all its public properties
            // listed by reflection.
            foreach (object param in new object[] { command.action_param_start_liveview, command.action_param_request_register_app,
                command.action_param_send_data, command.action_param_device_signin })
            {
                if (param == null)
                {
                    continue;
                }
                Console.WriteLine("  " + param.GetType().Name + ":");
                foreach (var property in param.GetType().GetProperties())
                {
                    Console.WriteLine("    {0}: {1}", property.Name, property.GetValue(param));
                }
            }
        }
    }
}
