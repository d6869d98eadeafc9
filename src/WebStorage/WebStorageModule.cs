namespace Obnevio.WebAccess.WebStorage
{
    using System;
    using System.Collections.Concurrent;
    using System.Runtime.CompilerServices;
    using System.Web;

    public class WebStorageModule : IHttpModule
    {
        /// <summary>
        /// Keyed by managed thread ID, which is reused once a thread ends. An entry that is never
        /// removed can be picked up by a later thread with the same ID.
        /// </summary>
        static ConcurrentDictionary<int, WorkerThreadInfo> s_threadPersistableCollections = new ConcurrentDictionary<int, WorkerThreadInfo>();

        static object s_contextPersistableCollectionLock = new object();

        public void Init(HttpApplication context)
        {
            context.BeginRequest += OnBeginRequest;
            // Saving is hooked to both events so that data is stored even if the handler stage is
            // skipped. The saved flag keeps the second call from doing the save again.
            context.PostRequestHandlerExecute += OnPostRequest;
            context.EndRequest += OnEndRequest;
        }

        void OnBeginRequest(object sender, EventArgs e)
        {
            GetContextPersistableCollection(((HttpApplication)sender).Context);  // ensure context.Items has PersistableCollection entry
        }

        void OnPostRequest(object sender, EventArgs e)
        {
            EndRequest(sender);
        }

        void OnEndRequest(object sender, EventArgs e)
        {
            EndRequest(sender);
        }

        void EndRequest(object sender)
        {
            try
            {
                var application = (HttpApplication)sender;

                if (application != null && application.Context != null)
                {
                    // Lock and preemptively test if the context and save flag exist and  the data were serialized.
                    lock (s_contextPersistableCollectionLock)
                    {
                        // The check and the save are not done under one lock, so two concurrent
                        // calls on one context could both save.
                        if (application.Context.Items.Contains("PersistableCollectionSaved"))
                        {
                            return;
                        }
                    }

                    GetContextPersistableCollection(application.Context).Save();

                    // Lock and set a context-specific flag indicating that the data were serialized.
                    lock (s_contextPersistableCollectionLock)
                    {
                        // Replaces the collection after saving, so anything added later in the
                        // request starts empty and will not be saved by this module.
                        application.Context.Items["PersistableCollection"] = new PersistableCollection();
                        application.Context.Items["PersistableCollectionSaved"] = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are reported rather than rethrown, so a failed save never fails the
                // request.
                StorageEvents.CriticalExceptionOccurred(e);
            }
        }

        static PersistableCollection GetContextPersistableCollection(HttpContext context)
        {
            // Lock and test if the context has a PersistableCollection entry.
            lock (s_contextPersistableCollectionLock)
            {
                if (context.Items["PersistableCollection"] == null)
                {
                    context.Items["PersistableCollection"] = new PersistableCollection();
                }
            }

            return (PersistableCollection)context.Items["PersistableCollection"];
        }

        /// <summary>
        /// Notes that a worker thread is now doing something having to do with this web
        /// request.
        /// 
        /// Doing this allows the module to keep around a collection of IPersistables
        /// so they don't have to be keept in static scope.
        /// </summary>
        public class WorkerThreadInfo
        {
            public WorkerThreadInfo()
            {
                this.PersistableCollection = new PersistableCollection();
            }

            /// <summary>
            /// The session of the connection that is running.
            /// </summary>
            /// <remarks>
            /// Set externally, avoid dependency on webstorage at compile time by not setting in this class's constructor.</remarks>
            public string SessionId { get; internal set; }

            /// <summary>
            /// The operation name within the session the way worker thread was for.
            /// </summary>
            /// <remarks>
            /// Set externally, avoid dependency on webstorage at compile time by not setting in this class's constructor.</remarks>
            public string OperationName { get; internal set; }

            /// <summary>
            /// The identifier for this work thread.
            /// </summary>
            /// <remarks>
            /// Set externally, avoid dependency on webstorage at compile time by not setting in this class's constructor.</remarks>
            public string Identifier { get; internal set; }

            /// <summary>
            /// The PersistableCollection for this worker thread
            /// </summary>
            internal PersistableCollection PersistableCollection { get; private set; }
        }

        /// <summary>
        /// Starts a worker thread with web storage. Creates a special worker thread
        /// that allows information to be piggy-backed to the end of the web request. In
        /// otherwords, it creates a second non-web thread to allow for parallelization
        /// while piggybacking.
        /// </summary>
        /// <param name="sessionId">The WebAccess session for web storage.</param>
        /// <param name="operationName">The name or type of the thread.</param>
        /// <param name="identifier">Extra identification.</param>
        public static void NoteWorkerThreadInit(string sessionId, string operationName, string identifier)
        {
            // Overwrites any earlier registration on this thread, and objects not yet saved in it
            // are dropped.
            s_threadPersistableCollections[System.Threading.Thread.CurrentThread.ManagedThreadId] = new WorkerThreadInfo()
            {
                SessionId = sessionId,
                OperationName = operationName,
                Identifier = identifier
            };
        }

        public static WorkerThreadInfo GetCurrentThreadWorkerInfo()
        {
            WorkerThreadInfo info = null;

            if (!s_threadPersistableCollections.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out info))
            {
                return null;
            }
            else
            {
                return info;
            }
        }

        /// <summary>
        /// Must run on the same thread as NoteWorkerThreadInit, since the lookup is by current
        /// thread ID.
        /// </summary>
        public static void NoteWorkerThreadEnd()
        {
            try
            {
                WorkerThreadInfo removedWorkerInfo = null;

                if (s_threadPersistableCollections.TryRemove(System.Threading.Thread.CurrentThread.ManagedThreadId, out removedWorkerInfo))
                {
                    removedWorkerInfo.PersistableCollection.Save();
                }
            }
            catch (Exception e)
            {
                StorageEvents.CriticalExceptionOccurred(e);
            }
        }

        public static IPersistedObject<T> GetOrAddPersistedObject<T>(HttpContext context, string key, Func<string, IPersistedObject<T>> factory)
        {
            PersistableCollection collection = null;

            // A null context means a non-web thread, which is tracked only after
            // NoteWorkerThreadInit.
            if (context == null)
            {
                WorkerThreadInfo info = null;
                if (!s_threadPersistableCollections.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out info))
                {
                    return factory(key);
                }

                collection = info.PersistableCollection;
            }
            else
            {
                collection = GetContextPersistableCollection(context);
            }

            // The cast fails if the same key was first added with a different T.
            return (IPersistedObject<T>)collection.GetOrAdd(key, factory);
        }


        public static void AddPersistedObject<T>(HttpContext context, string key, IPersistedObject<T> obj)
        {
            PersistableCollection collection = null;

            if (context == null)
            {
                WorkerThreadInfo info = null;
                if (!s_threadPersistableCollections.TryGetValue(System.Threading.Thread.CurrentThread.ManagedThreadId, out info))
                {
                    return;
                }

                collection = info.PersistableCollection;
            }
            else
            {
                collection = GetContextPersistableCollection(context);
            }

            collection.Add(key, obj);
        }


        public void Dispose()
        {
        }
    }
}
