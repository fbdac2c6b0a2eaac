/*
 * Finds, among a set of host addresses, a web service endpoint that answers its ping, by racing
 * one background thread per nonzero secure or plain port. GetWorkingClientService holds a shared
 * lock for the search, starts a PingThread for each such port, and waits on that lock until a
 * thread stores a working service or no listed thread is still alive. Each PingThread tries a
 * series of proxy setups in turn. It then reports through its Complete event, which runs
 * pingthread_Complete under the same lock and pulses the waiting caller. Results live in static
 * fields that each search resets at its start, so Address and FoundNewHost describe the latest
 * search.
 */
using System;
using System.Collections;
using SelsaNix.WebServiceCommunications.VMManagerClientService;
using SelsaNix.Utils;
using System.Runtime.CompilerServices;
using System.Threading;
using log4net;
using System.Net;

namespace SelsaNix.WebServiceCommunications.Host
{
	public class ClientService
	{
		/// <summary>
		/// Handler type for a finished probe: sender is the PingThread, service is the proxy object
		/// it tested.
		/// </summary>
		private delegate void PingThreadCompleteHandler(object sender, VMManagerClientService.ClientService service);

		private static readonly ILog log = LogManager.GetLogger(typeof(ClientService));
		/// <summary>
		/// Ping threads of the current search, read and changed only under mutex here.
		/// pingthread_Complete stores a result only from a thread still in this list.
		/// </summary>
		private static ArrayList PingThreads = new ArrayList(); 
		/// <summary>
		/// First service proxy that answered "pong" in the current search. It stays null until
		/// then, and a non-null value ends the wait loop.
		/// </summary>
		private static VMManagerClientService.ClientService WorkingService = null;
        private static ZaldenorCenterClientService.Address WorkingAddress;
        /// <summary>
        /// Set by a ping thread when a 404 reply carries a server header naming stableserver or
        /// mono.webserver. Once set, every thread skips its remaining attempts, and only a new
        /// search clears it.
        /// </summary>
        static private bool foundNewHost = false;

        public static bool FoundNewHost
        {
            get { return foundNewHost; }
        }

        
        /// <summary>
        /// Instance property backed by the static field, so every instance sees the address from
        /// the latest search, or null if that search stored none.
        /// </summary>
        public ZaldenorCenterClientService.Address Address
        {
            get { return WorkingAddress; }
        }

		/// <summary>
		/// Guards the static state above and is the monitor the search waits on and ping threads
		/// pulse.
		/// </summary>
		private static object mutex = new object();

		/// <summary>
		/// One endpoint probe on its own background thread: run tries the proxy setups, then
		/// OnComplete reports once whatever the outcome.
		/// </summary>
		private class PingThread
		{
            /// <summary>
            /// Starts with a no-op handler so complete can be invoked without a null check even
            /// when nothing subscribed.
            /// </summary>
            private PingThreadCompleteHandler complete = new PingThreadCompleteHandler(doNothing);
			
			private Thread thread;
			private VMManagerClientService.ClientService service;
			/// <summary>
			/// Written by runWithProxy on this thread and read by run and pingthread_Complete; true
			/// only after a "pong" reply.
			/// </summary>
			public bool Succeeded;

            private ZaldenorCenterClientService.Address m_address;
            public ZaldenorCenterClientService.Address Address
            {
                get { return m_address; }
            }

            private static void doNothing(Object sender, VMManagerClientService.ClientService service)
            {
                // do nothing
                
            }

            public event PingThreadCompleteHandler Complete
            {
                // Synchronized on the instance so concurrent subscribes and unsubscribes can't
                // lose an update to the delegate.
                [MethodImpl(MethodImplOptions.Synchronized)]
                add
                {
                    complete += value;
                }

                [MethodImpl(MethodImplOptions.Synchronized)]
                remove
                {
                    complete -= value;
                }
            }


            protected PingThread()
            {
            }

            public PingThread( ZaldenorCenterClientService.Address address, string url )
			{
                m_address = address;
				service = new VMManagerClientService.ClientService();
				service.Url = url;
				// 30 second limit on each IsHostRunning call; with up to six attempts one thread
				// can run for several minutes.
				service.Timeout = 30000;
				log.Debug("Constructing a PingThread for "+url+" and setting the timeout to 15000 milliseconds");
				thread = new Thread( new ThreadStart( this.run ) );
				// Background thread, so a probe still waiting on the network won't keep the
				// process alive.
				thread.IsBackground = true;
			}

			public void Start()
			{
				log.Debug("PingThread for "+service.Url+" - Starting thread");
				thread.Start();
			}

			public void Join()
			{
				thread.Join();
			}

			public void Abort()
			{
				log.Debug("PingThread for "+service.Url+" - Aborting thread!");
				thread.Abort();
				thread.Join();
			}

            internal bool IsAlive
            {
                get { return thread.IsAlive; }
            }

            /// <summary>
            /// Runs on the ping thread from run's finally. Taking mutex makes the handler run while
            /// the search is parked in Monitor.Wait, and the PulseAll in finally wakes that search
            /// even if the handler throws or is skipped.
            /// </summary>
            protected void OnComplete()
            {
                lock( ClientService.mutex )
                {
                    try
                    {
                        // An aborted thread skips the handler, but the finally still pulses the
                        // waiter.
                        if (thread.ThreadState == ThreadState.Aborted)
                        {
                            log.Debug("PingThread for " + service.Url + " - Thread aborted while waiting for mutex in OnComplete - returning");
                            return;
                        }

                        log.Debug("PingThread for " + service.Url + " - Raising Complete event");
                    
                        //handler is invoked synchrnously, so I cannot release the lock in that event.
                        this.complete(this, service);
                    }
                    catch (Exception e)
                    {
                        log.Error("Error while setting complete flags.", e);
                    }
                    finally
                    {
                        Monitor.PulseAll(ClientService.mutex);
                    }
                }
				
            }

            /// <summary>
            /// Builds a proxy from "server:port" only when both preferences are set; otherwise
            /// returns null and the caller skips that attempt. Each call makes a new WebProxy.
            /// </summary>
            private WebProxy GetProxyFromSettings()
            {

                log.Debug("Going to try with proxy from settings if it exists.");
                
                if (Preferences.Get("net.proxy.server") != null)
                {
                    if (Preferences.Get("net.proxy.port") != null)
                    {
                        WebProxy proxy = new WebProxy(Preferences.Get("net.proxy.server") + ":" + Preferences.Get("net.proxy.port"));
                        return proxy;
                    }
                    else
                        log.Debug("Must not have proxy port.");
                }

                return null;
            }

            /// <summary>
            /// Tries up to six setups in order, stopping once one gets "pong" or any thread has
            /// flagged an old host. The order is: no proxy, settings proxy with stored credentials,
            /// settings proxy with default credentials, default proxy, forced direct connection,
            /// then default proxy with default credentials. An exception ends the attempts;
            /// OnComplete runs in every case.
            /// </summary>
            private void run()
			{
                try
                {
                    //test 1, no proxy
                    log.Info("trying with no proxy (or default) " + Address.Host + " : " + Address.Port);
                    // Null leaves service.Proxy unchanged, so this first attempt uses whatever
                    // proxy the service object starts with.
                    runWithProxy(null);


                    if (!this.Succeeded && !ClientService.FoundNewHost)
                    {
                        //test 2, proxy from settings with provided creds
                        log.Info("trying with proxy from settings for " + Address.Host + " : " + Address.Port);
                        string user = Preferences.Get("net.proxy.username");
                        string pw = Preferences.Get("net.proxy.password");
                        string domain = Preferences.Get("net.proxy.domain");

                        WebProxy proxy = GetProxyFromSettings();
                        if (proxy != null)
                        {
                            proxy.Credentials = new NetworkCredential(user, pw, domain);
                            runWithProxy(proxy);
                        }
                        else
                            log.Debug("proxy from settings is null " + Address.Host + " : " + Address.Port);


                        if (!this.Succeeded && !ClientService.FoundNewHost)
                        {
                            //test 3, proxy from settings with default creds
                            log.Info("trying with proxy from settings with default creds " + Address.Host + " : " + Address.Port);
                            proxy = GetProxyFromSettings();
                            if (proxy != null)
                            {
                                proxy.Credentials = CredentialCache.DefaultCredentials;
                                runWithProxy(proxy);
                            }
                            else
                                log.Debug("proxy from settings is null " + Address.Host + " : " + Address.Port);



                            if (!this.Succeeded && !ClientService.FoundNewHost)
                            {
                                //test 4, default proxy
                                log.Info("trying with default proxy.");
                                proxy = WebProxy.GetDefaultProxy();
                                //no need to set credentials, default
                                runWithProxy(proxy);



                                if (!this.Succeeded && !ClientService.FoundNewHost)
                                {
                                    //test 5, proxy with no proxy set, bogus proxy
                                    log.Info("trying with forced no proxy (bogus proxy) " + Address.Host + " : " + Address.Port);
                                    // The proxy address is never used: bypassOnLocal is true and
                                    // the bypass list holds the service's own host, so requests to
                                    // it go direct. Passing null below keeps runWithProxy from
                                    // replacing this proxy.
                                    service.Proxy = new WebProxy("http://bogus", true, new string[] { new Uri(service.Url).Host });
                                    runWithProxy(null);



                                    if (!this.Succeeded && !ClientService.FoundNewHost)
                                    {
                                        //test 6, default proxy with default creds
                                        log.Info("trying with proxy with default credentials " + Address.Host + " : " + Address.Port);
                                        proxy = WebProxy.GetDefaultProxy();
                                        proxy.Credentials = CredentialCache.DefaultCredentials;
                                        runWithProxy(proxy);
                                    }
                                }
                            }
                        }
                    }



                    log.Debug("PingThread for "+service.Url+" - raising complete event");		
				}
                catch (Exception ex)
                {
                    // The exception is logged and swallowed; Succeeded keeps the value from the
                    // last attempt.
                    log.Error("PingThread for  " + service.Url + " had an exception.", ex);
                    //silently going in
                }
                finally
                {
                    OnComplete();
                }
				
			}

            /// <summary>
            /// Makes one IsHostRunning call, through the given proxy or the current one when null.
            /// A reply equal to "pong" ignoring case, e.g. "PONG", sets Succeeded true; any other
            /// reply or failure sets it false. A null reply throws on ToLower and is caught below
            /// as a failure.
            /// </summary>
            void runWithProxy(WebProxy proxy)
            {
                try
                {
                    log.Debug("PingThread for " + service.Url + " - BEFORE IsHostRunning()");
                    if (proxy != null)
                        service.Proxy = proxy;
                    string result = service.IsHostRunning();
                    log.Debug("PingThread for " + service.Url + " - AFTER IsHostRunning()");
                    if (result.ToLower() == "pong")
                    {
                        log.Debug("PingThread for " + service.Url + " - IsHostRunning() was successful");
                        this.Succeeded = true;
                    }
                    else
                    {
                        log.Debug("PingThread for " + service.Url + " - IsHostRunning() failed");
                        this.Succeeded = false;
                    }

                }
                catch( WebException ex )
                {
                    log.Error("Web exception checking service.", ex);
                    // A protocol error means the server answered with an HTTP error status, so
                    // ex.Response holds an HttpWebResponse here.
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        log.Debug("Its a protocol error, probably 404.");
                        //this means we can connect, good.
                        if (((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
                        {
                            log.Debug("Status code not found, probably means old host.");
                            if (((HttpWebResponse)ex.Response).Headers["server"] != null)
                            {
                                log.Debug("Found server header.");
                                string header = ((HttpWebResponse)ex.Response).Headers["server"];
                                log.Debug("Server header has : " + header);
                                // This marks an older host: it sets the shared flag instead of
                                // Succeeded, which stays false because run only calls here while
                                // it is false. Every thread's run then stops after its current
                                // attempt.
                                if (header.ToLower().IndexOf("stableserver") != -1 || header.ToLower().IndexOf("mono.webserver") != -1)
                                {
                                    log.Debug("Found stableserver or monoserver");
                                    //Found but no methods, so its old
                                    ClientService.foundNewHost = true;
                                    ex.Response.Close();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            this.Succeeded = false;
                        }
                    }
                    else
                    {
                        this.Succeeded = false;
                    }
                    // Response can be null for failures with no reply, such as timeouts or name
                    // resolution errors, hence the null-conditional close.
                    ex.Response?.Close();
                }
                catch (Exception ex)
                {
                    log.Debug("PingThread for " + service.Url + " - failed.  Exception caught - " + ex.Message, ex);
                    this.Succeeded = false;
                }
            }


		}

       

        /// <summary>
        /// Returns the first service proxy that answered. It returns null when none did, when an
        /// old host was found, or on any exception; FoundNewHost tells the old-host case apart. The
        /// caller blocks until a result or until the loop finds no listed thread alive.
        /// </summary>
        public static VMManagerClientService.ClientService GetWorkingClientService(ZaldenorCenterClientService.Address[] addresses)
        {
            try
            {
                lock (mutex) // for the whole thing
                {
                    log.Debug("Finding a working IP address");
                    // Each search starts afresh: what an earlier one found may be gone since.
                    WorkingService = null;
                    WorkingAddress = null;
                    foundNewHost = false;

                    foreach (ZaldenorCenterClientService.Address address in addresses)
                    {

                        // A zero port means no thread for that scheme; an address with both ports
                        // zero starts none, and an empty array makes the wait loop end at once
                        // with null.
                        if (address.SecurePort != 0)
                        {
                            string secure_url = "https://" + address.Host + ":" + address.SecurePort + "/VMManagerService/ClientService.asmx";
                            log.Debug("Starting ping thread for " + address.Name + " at " + secure_url);
                            PingThread secure_thread = new PingThread(address, secure_url);
                            // Handler and list entry are set before Start, so a fast reply can't
                            // report before pingthread_Complete is subscribed or while the thread
                            // is missing from PingThreads.
                            secure_thread.Complete += new PingThreadCompleteHandler(pingthread_Complete);

                            PingThreads.Add(secure_thread);

                            secure_thread.Start();
                        }
                        else
                        {
                            log.Debug("Secure port for " + address.Host + " is 0 - skipping the test for that port");
                        }

                        if (address.Port != 0)
                        {
                            string url = "http://" + address.Host + ":" + address.Port + "/VMManagerService/ClientService.asmx";
                            log.Debug("Starting ping thread for " + address.Name + " at " + url);
                            PingThread thread = new PingThread(address, url);
                            thread.Complete += new PingThreadCompleteHandler(pingthread_Complete);

                            PingThreads.Add(thread);

                            thread.Start();
                        }
                        else
                        {
                            log.Debug("Non-secure port for " + address.Host + " is 0 - skipping the test for that port");
                        }
                    }

                    log.Debug("Begin waiting for all threads to terminate");
                    // Runs until a service is stored or the list is empty. The old-host flag alone
                    // doesn't end it, but threads stop trying once it is set.
                    while (PingThreads.Count > 0 && WorkingService == null)
                    {

                        log.Debug("There are still " + PingThreads.Count + " threads searching for host.");

                        for (int x = 0; x < PingThreads.Count; x++)
                        {
                            PingThread thread = (PingThread)PingThreads[x];
                            if (!thread.IsAlive)
                            {
                                PingThreads.Remove(thread);

                                // Step back after Remove because the next thread shifts into index
                                // x; e.g. with [A, B] and A dead, B moves to index 0 and x returns
                                // to 0 to check it.
                                x--;
                            }
                        }

                        // Monitor.Wait releases mutex so ping threads can run OnComplete, and
                        // retakes it when pulsed or after 2 seconds. The timeout lets dead threads
                        // be noticed even without a pulse.
                        if (WorkingService==null)
                            Monitor.Wait(mutex, TimeSpan.FromSeconds(2));
                    }

                    // Threads still running are dropped from the list, not stopped. Since they are
                    // no longer listed, their later reports can't replace this search's result.
                    PingThreads.Clear();

                    if (WorkingService != null)
                    {
                        log.Debug("A working ClientService address was found - returning it");

                        return WorkingService;
                    }

                    // Reached only when no service was stored; an old-host result returns null
                    // just like a failed search.
                    if (FoundNewHost)
                    {
                        log.Debug("Found new host, returning null.");

                        return null;
                    }

                }

                log.Debug("Could not find a working ClientService address - returning null");
                
            }
            catch (Exception ex)
            {
                log.Debug("Some odd exception getting service, returning null.", ex);
            }

            
            return null;
            
        }

        
        /// <summary>
        /// Only the first successful thread of the current search is stored. Each other thread
        /// that reports is aborted.
        /// </summary>
        private static void pingthread_Complete(object sender, VMManagerClientService.ClientService service)
		{
            // Called from OnComplete on the ping thread, which already holds mutex; Monitor locks
            // are reentrant, so this lock just nests.
            lock (mutex)
            {
                PingThread thread = (PingThread)sender;
                log.Info("Ping thread for " + service.Url + " completed");

                // A later success, any failure, or a thread from an earlier search that is no
                // longer listed takes the else branch.
                if (thread.Succeeded && WorkingService == null && PingThreads.Contains(thread))
                {
                    log.Debug("Saving the working ClientService proxy reference for " + service.Url);
                    WorkingService = service;
                    log.Debug("Saving the working Address for " + service.Url);
                    WorkingAddress = thread.Address;

                    log.Debug("Successful ping for " + service.Url + " - aborting all pingthreads");

                }
                else
                {
                    try
                    {
                        log.Debug("Not a successful ping - aborting this thread");
                        thread.Abort();
                    }
                    catch (Exception e)
                    {
                        log.Error("Error aborting thread.", e);
                    }

                    
                }
                // Wakes the search to re-check WorkingService and the thread list now instead of
                // after its 2-second wait.
                Monitor.PulseAll(mutex);
            }
		}
	}
}
