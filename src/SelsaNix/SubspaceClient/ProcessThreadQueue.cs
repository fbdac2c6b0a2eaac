/*
 * Passes each relay response string to ResponseReceivedEvent on its own low-priority background
 * thread, and caps how many of these threads run at once. The first AddResponse starts one
 * dispatcher thread. After that, callers enqueue under the lock on responses and pulse it. The
 * dispatcher holds that lock except while waiting, and each processing thread decrements
 * currentThreads and pulses when it ends. All state is static, so every caller shares one queue,
 * one counter and one cap.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace SelsaNix.SubspaceClient
{
	public delegate void ResponseReceivedEventHandler(string response);

	public class ProcessThreadQueue
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ProcessThreadQueue));
		/// <summary>
		/// Serves as the pending queue and also as the lock and monitor object that every method
		/// here coordinates on.
		/// </summary>
		private static Queue<string> responses = new Queue<string>();
		private static int maxConcurrentThreads = 5;
		private static int currentThreads = 0;
		private static bool running = false;

		public static event ResponseReceivedEventHandler ResponseReceivedEvent;

		public static int MaxConcurrentThreads {
			get { return maxConcurrentThreads; }
			set { maxConcurrentThreads = value; }
		}

		public static void AddResponse(string response)
		{
			lock (responses)
			{
				// running is read and written only under the lock, so concurrent first callers
				// start just one dispatcher, which blocks on the lock until this call releases it.
				if(!running)
				{
					Run();
					running = true;
				}
				responses.Enqueue(response);
				Monitor.PulseAll(responses);
			}
		}


		private ProcessThreadQueue()
		{
		}

		private static void Run()
		{
			Thread queueThread = new Thread(StartQueue);
			queueThread.IsBackground = true;
			queueThread.Start();
		}

		private static void StartQueue()
		{
			lock (responses) {
				while (true) {
					try {
						log.Info("About to check if it can process another request, currently running " + currentThreads + " and have max of " + maxConcurrentThreads);
						// Each wake-up starts at most one thread, so a backlog drains one item per
						// pulse from AddResponse or from a finishing Process.
						if (currentThreads < maxConcurrentThreads) {
							if (responses.Count > 0) {
								var next = responses.Dequeue();
								Thread processThread = new Thread(Process);
								processThread.IsBackground = true;
								processThread.SetApartmentState(ApartmentState.STA);
								processThread.Priority = ThreadPriority.Lowest;
								processThread.Start(next);
								++currentThreads;
							} else {
								log.Info("Queue is empty.");
							}
						} else {
							log.Info("Currently processing " + currentThreads + " threads  and have " + responses.Count + " waiting.");
						}
					} catch (Exception e) {
						log.Info("Error processing queue.", e);
					}
					// Not in a finally block: Mono aborts background threads at exit, and a thread
					// waiting inside a finally block cannot be aborted, so the process never ended.
					Monitor.Wait(responses);
				}
			}
		}


		private static void Process(object res)
		{
			var response = res.ToString();
			try
			{
				if (ResponseReceivedEvent != null)
				{
					log.Info("Processing response " + res);
					ResponseReceivedEvent(response);
					log.Info("Processed response " + res);
				}
				return;
			}
			catch (Exception e)
			{
				log.Info("Error processing response: "+response, e);
				return;
			}
			finally
			{
				// The finally runs after either return, so the count is always released and the
				// dispatcher is woken to start the next item.
				lock (responses)
				{
					--currentThreads;
					Monitor.Pulse(responses);
				}
			}
		}

	}
}
