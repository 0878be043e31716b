/*
 * Runs a TCP server for manager clients and delivers RPC messages to them through three priority
 * queues. Accepted sockets go into a map of ManagerUser entries; incoming messages are raised as
 * events, except RPCUserID replies, which set the user's ID. QueueMessage fills the queues, and a
 * sender thread drains them: high first, then medium, then low. Each head item is removed only
 * after a successful send, and after a failure the thread waits a second and retries. A pinger
 * thread queues a broadcast ping every second while pinging is on. All of this shares one lock,
 * FCS, which guards the map, the queues and the flags; the constructor starts both threads, and
 * Start then binds and listens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using LanveRix.RPC;
using System.Net;
using External.MonasNet.Messages;
using LanveRix.External.MonasNet.Messages;
using LanveRix.RPC.PowerMessages;
using System.IO;
using System.Windows.Forms;
using Translator;
using System.Threading;

namespace LanveRix.External.MonasNet
{
    public class ClientManager
    {
        /// <summary>
        /// Keyed by the accepted socket. UserID stays 0 until the client sends an RPCUserID with a
        /// value other than -1.
        /// </summary>
        Dictionary<Socket, ManagerUser> FManagers;
        RPCSocket FReceiver;
        Thread FPinger;
        bool FPinging;
        /// <summary>
        /// Guards FManagers, the three queues, FActive and FPinging. The sender thread holds it for
        /// the whole of each send.
        /// </summary>
        object FCS = new object();

        /// <summary>
        /// The medium queue merges StateTimeout messages for the same driver and state; the high
        /// and low queues only append.
        /// </summary>
        Queue<MessageQueueItem> FMediumImportanceQueue;
        Queue<MessageQueueItem> FHighImportanceQueue;
        Queue<MessageQueueItem> FLowImportanceQueue;

        /// <summary>
        /// Set to Sending before each queued item is sent. Send changes it to Success or Fail, and
        /// only Success removes the item from its queue.
        /// </summary>
        NetworkStatus FSendingStatus;
        Thread FSender;
        /// <summary>
        /// Created signalled. QueueMessage and the Active setter set it, and the sender resets it
        /// when all queues are empty so that it blocks in Wait.
        /// </summary>
        ManualResetEventSlim FSenderCondition;

        bool FActive;
        public bool Active
        {
            get
            {
                lock (FCS)
                {
                    return FActive;
                }
            }
            set
            {
                lock (FCS)
                {
                    FActive = value;
                    // Waking the sender here lets a blocked sender see Active turn false and leave
                    // its loop instead of waiting forever.
                    FSenderCondition.Set();
                }
            }
        }

        public ClientManager()
        {
            FManagers = new Dictionary<Socket, ManagerUser>();
            FMediumImportanceQueue = new Queue<MessageQueueItem>();
            FHighImportanceQueue = new Queue<MessageQueueItem>();
            FLowImportanceQueue = new Queue<MessageQueueItem>();
            FSenderCondition = new ManualResetEventSlim(true);

            RPCManager.Reflect(typeof(ManagerPing).Assembly);

            FPinging = false;
            //Для сообщений
            Active = true;
            FSender = new Thread(SenderWorker);
            FSender.Name = "DriverManager_Sender";
            FSender.Start();
            //Для проверки соединения
            FPinger = new Thread(PingerWorker);
            FPinger.Name = "DriverManager_pinger";
            FPinger.Start();
        }

        /// <summary>
        /// The socket and its handlers are created only while FReceiver is null, i.e. on the first
        /// Start or after Stop. A failure to bind or listen is swallowed and shown as a translated
        /// error dialog.
        /// </summary>
        public void Start(ushort AServerPort)
        {
            Active = true;
            try
            {
                if (FReceiver == null)
                {
                    FReceiver = new RPCSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    FReceiver.SendTimeout = 2000;
                    FReceiver.ReceiveTimeout = 2000;
                    FReceiver.GotClient += ClientConnected;
                    FReceiver.GotMessage += MessageReceived;
                    FReceiver.LostClient += ClientDisconnected;
                }
                FReceiver.Bind(new IPEndPoint(IPAddress.Any, AServerPort));
                FReceiver.Listen();
            }
            catch (Exception)
            {
                MessageBox.Show(Translation.TranslateText("unableToStartManagerServer"), Translation.TranslateText("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Closes every client socket and clears the map without raising OnClientDisconnected.
        /// Active is left as it is, so both worker threads keep running. Setting FReceiver to null
        /// makes the next Start build a new listening socket.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (FCS)
                {
                    foreach (KeyValuePair<Socket, ManagerUser> C in FManagers)
                    {
                        try
                        {
                            C.Key.Shutdown(SocketShutdown.Both);
                            C.Key.LingerState = new LingerOption(false, 1);
                            C.Key.Disconnect(false);
                        }
                        catch (Exception)
                        { }
                        C.Key.Close();
                    }
                    FManagers.Clear();
                }
                FReceiver.Close(2000);
            }
            catch (Exception)
            {
            }
            FReceiver = null;
        }

        public bool PerformPinging
        {
            get
            {
                return FPinging;
            }
            set
            {
                lock (FCS)
                {
                    FPinging = value;
                }
            }
        }

        /// <summary>
        /// New clients start with UserID 0. An RPCUserID is queued at high importance to this
        /// connection alone.
        /// </summary>
        void ClientConnected(Socket AConnection)
        {
            lock (FCS)
            {
                FManagers[AConnection] = new ManagerUser(0, AConnection);
                QueueMessage(new RPCUserID(), 0, FManagers[AConnection], MessageOperation.SendTo, MessageImportanceLevel.High);
            }
        }

        void ClientDisconnected(Socket AConnection)
        {
            lock (FCS)
            {
                RemoveClient(AConnection);
            }
        }

        void Send(RPCMessage AMessage, ManagerUser AClient)
        {
            Send(AMessage, AClient, false);
        }

        /// <summary>
        /// Serializes the message into a byte array first, then writes it under the client's own
        /// lock so two threads never interleave bytes on one socket. Status only moves from Sending
        /// or Fail to Success, or from Sending to Fail.
        /// </summary>
        void Send(RPCMessage AMessage, ManagerUser AClient, bool AReRaise)
        {            
            if (AMessage == null)
                return;
            if (AClient == null)
                return;

            //Получаем сообщение в бинарном формате
            byte[] B = null;
            using (MemoryStream S = new MemoryStream())
            {
                RPCManager.Send(S, AMessage);
                B = S.ToArray();
            }

            //Отправляем сообщение по TCP
            try
            {
                lock (AClient.CS)
                {
                    AClient.Connection.Send(B, 0, B.Length, SocketFlags.None);
                    if (FSendingStatus == NetworkStatus.Sending || FSendingStatus == NetworkStatus.Fail)
                        FSendingStatus = NetworkStatus.Success;
                }
            }
            catch (SocketException)
            {
                // SendAllExcept passes true so it can collect failures and remove them after its
                // loop. A dictionary entry cannot be removed while the dictionary is being
                // enumerated.
                if (AReRaise)
                {
                    if (FSendingStatus == NetworkStatus.Sending)
                        FSendingStatus = NetworkStatus.Fail;
                    throw;
                }
                else
                {
                    if (FSendingStatus == NetworkStatus.Sending)
                        FSendingStatus = NetworkStatus.Fail;
                    // ClientDisconnected takes FCS again; Monitor locks are reentrant, so this
                    // works when the caller already holds it.
                    ClientDisconnected(AClient.Connection);
                }
            }
        }

        void SendAll(RPCMessage AMessage)
        {
            // -1 excludes no one, because GotUserID never stores -1 as a UserID.
            SendAllExcept(AMessage, -1);
        }

        void SendAllExcept(RPCMessage AMessage, int AUserID)
        {
            List<Socket> failed = new List<Socket>();
            lock (FCS)
            {
                foreach (KeyValuePair<Socket, ManagerUser> C in FManagers)                
                    try
                    {
                        if (C.Value.UserID != AUserID)
                            Send(AMessage, C.Value, true);
                        else
                        {
                            // A skipped user counts as delivered. For example, if the excluded
                            // user is the only one connected, the status becomes Success and the
                            // item leaves the queue.
                            if (FSendingStatus == NetworkStatus.Sending)
                                FSendingStatus = NetworkStatus.Success;
                        }
                    }
                    catch
                    {
                        failed.Add(C.Key);
                    }
            }
            if (failed.Count > 0)
                foreach (System.Net.Sockets.Socket S in failed)
                    ClientDisconnected(S);
        }

        /// <summary>
        /// With an owner, only the owner receives the message; a failure there disconnects it and
        /// sets Fail, which SenderWorker turns into a broadcast. Without an owner, the message is
        /// broadcast. A null message leaves the status at Sending.
        /// </summary>
        void SendToOwner(CommonMessage AMessage)
        {
            if (AMessage == null)
                return;

            ManagerUser owner;
            if (FindOwnership(AMessage.DriverID, out owner))
            {
                lock(FCS)
                {
                    Send(AMessage, owner);
                }
            }
            else
            {
                SendAll(AMessage);
            }
        }

        /// <summary>
        /// RPCUserID messages are handled here and never reach OnMessageReceived. Messages from
        /// sockets not in the map are dropped, and the event is raised outside the lock.
        /// </summary>
        void MessageReceived(Socket AClient, RPCMessage AMessage)
        {
            if (AMessage == null)
                return;
            if (AMessage is RPCUserID)
            {
                GotUserID(AClient, (RPCUserID)AMessage);
                return;
            }

            ManagerUser U;
            lock (FCS)
            {
                if (!FManagers.TryGetValue(AClient, out U))
                    return;
            }

            if (OnMessageReceived != null)
                OnMessageReceived(U, AMessage);
        }

        /// <summary>
        /// OnClientConnected is raised while FCS is held, so handlers run inside the lock. A UserID
        /// of -1 is ignored, and the client then never gets the event.
        /// </summary>
        void GotUserID(Socket AClient, RPCUserID AMessage)
        {
            ManagerUser U;

            lock(FCS)
            {
                if (!FManagers.ContainsKey(AClient))
                    return;

                if (AMessage.UserID == -1)
                    return;

                FManagers[AClient].UserID = AMessage.UserID;
                U = FManagers[AClient];

                if (OnClientConnected != null)
                    OnClientConnected(U);
            }
        }

        /// <summary>
        /// Takes no lock of its own; ClientDisconnected calls it with FCS held. The event fires
        /// before removal, so the user is still in the map while handlers run.
        /// </summary>
        public void RemoveClient(Socket AClient)
        {
            if (!FManagers.ContainsKey(AClient))
                return;

            ManagerUser U = FManagers[AClient];
            if (U != null && OnClientDisconnected != null)
                OnClientDisconnected(U);

            FManagers.Remove(AClient);
        }


        /// <summary>
        /// Pings go to the low queue, and that queue is cleared on any send failure, so a lost ping
        /// is never retried.
        /// </summary>
        void PingerWorker()
        {
            while (Active)
            {
                bool toDo = false;
                lock (FCS)
                {
                    toDo = FPinging;
                }

                if (toDo)
                    QueueMessage(new ManagerPing(), 0, null, MessageOperation.SendToAll, MessageImportanceLevel.Low);

                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Ownership is compared by UserID. Example: users 5 and 7, with 5 owning driver 3.
        /// TakeOwnershipOver(3, user7) returns false, while TakeOwnershipOver(3, user5) returns
        /// true again.
        /// </summary>
        public bool TakeOwnershipOver(int ADriverID, ManagerUser AUser)
        {
            lock (FCS)
            {
                foreach (KeyValuePair<Socket, ManagerUser> U in FManagers)
                {
                    if (U.Value.UserID != AUser.UserID && U.Value.HasOwnershipOver(ADriverID))
                        return false;
                }
                AUser.SetOwnerOf(ADriverID);
                return true;
            }
        }

        /// <summary>
        /// Returns the first owner found in dictionary enumeration order.
        /// </summary>
        public bool FindOwnership(int ADriverID, out ManagerUser AUser)
        {
            AUser = null;
            lock (FCS)
            {
                foreach (KeyValuePair<Socket, ManagerUser> U in FManagers)
                {
                    if (U.Value.HasOwnershipOver(ADriverID))
                    {
                        AUser = U.Value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// AUserID is read only for SendToAllExcept and AUser only for SendTo; the other operations
        /// ignore both.
        /// </summary>
        public void QueueMessage(RPCMessage AMessage, int AUserID, ManagerUser AUser, MessageOperation AOperation, MessageImportanceLevel AImportance)
        {
            lock (FCS)
            {
                if (AImportance == MessageImportanceLevel.Low)
                {
                    FLowImportanceQueue.Enqueue(new MessageQueueItem { Message = AMessage, Operation = AOperation, UserID = AUserID, User = AUser });
                }
                else if (AImportance == MessageImportanceLevel.Medium)
                {
                    bool enqueue = true;
                    // If a StateTimeout for driver 4, state 2 is already queued, a new one for the
                    // same pair replaces its message in place. The entry keeps its queue position
                    // and its original operation and user. A timeout for state 3 is appended
                    // instead.
                    if (AMessage is StateTimeout)
                    { 
                        StateTimeout timeout = AMessage as StateTimeout;
                        MessageQueueItem queued = FMediumImportanceQueue.FirstOrDefault(delegate(MessageQueueItem queuedItem)
                        {
                            return queuedItem.Message is StateTimeout ? ((queuedItem.Message as StateTimeout).DriverID == timeout.DriverID && (queuedItem.Message as StateTimeout).StateID == timeout.StateID) : false;
                        });
                        if (queued != null)
                        {
                            queued.Message = AMessage;
                            enqueue = false;
                        }
                    }
                    if (enqueue)
                        FMediumImportanceQueue.Enqueue(new MessageQueueItem { Message = AMessage, Operation = AOperation, UserID = AUserID, User = AUser });
                }
                else if (AImportance == MessageImportanceLevel.High)
                {
                    FHighImportanceQueue.Enqueue(new MessageQueueItem { Message = AMessage, Operation = AOperation, UserID = AUserID, User = AUser });
                }
                FSenderCondition.Set();
            }
        }

        /// <summary>
        /// Each pass handles one head item while holding FCS. Other threads therefore cannot
        /// enqueue or change clients until that send finishes.
        /// </summary>
        void SenderWorker()
        {
            while (Active)
            {
                // Waits outside the lock; the emptiness check is repeated under the lock before
                // anything is taken.
                FSenderCondition.Wait();
                bool sleep = false;
                lock (FCS)
                {
                    if (FMediumImportanceQueue.Count == 0 && FHighImportanceQueue.Count == 0 && FLowImportanceQueue.Count == 0)
                    {
                        FSenderCondition.Reset();
                        // Leaving the lock block by continue releases FCS, and the next Wait
                        // blocks because the event was just reset.
                        continue;
                    }
                    // Defaults to Low to match the final else branch, which does not set it.
                    MessageImportanceLevel iFrom = MessageImportanceLevel.Low; 
                    MessageQueueItem item;
                    if (FHighImportanceQueue.Count != 0)
                    {
                        // Peek rather than Dequeue, so a failed item stays at the head and is
                        // retried on the next pass.
                        item = FHighImportanceQueue.Peek();
                        iFrom = MessageImportanceLevel.High;
                    }
                    else if (FMediumImportanceQueue.Count != 0)
                    {
                        item = FMediumImportanceQueue.Peek();
                        iFrom = MessageImportanceLevel.Medium;
                    }
                    else
                    {
                        item = FLowImportanceQueue.Peek();
                    }
                    FSendingStatus = NetworkStatus.Sending;

                    switch (item.Operation)
	                {
                        case MessageOperation.SendToAll:
                            SendAll(item.Message);
                            break;
                        case MessageOperation.SendToAllExcept:
                            SendAllExcept(item.Message, item.UserID);
                            break;
                        case MessageOperation.SendToOwner:
                            // A message that is not a CommonMessage becomes null here. SendToOwner
                            // then returns at once with the status still Sending, which counts as
                            // not sent.
                            SendToOwner(item.Message as CommonMessage);
                            break;
                        case MessageOperation.SendTo:
                            // A client that has left counts as sent, so its item leaves the queue.
                            if (item.User != null && FManagers.ContainsKey(item.User.Connection))
                                Send(item.Message, item.User);
                            else
                                FSendingStatus = NetworkStatus.Success;
                            break;
	                }
                    
                    // When sending to the owner failed, the same message is broadcast to every
                    // remaining client.
                    if (item.Operation == MessageOperation.SendToOwner && FSendingStatus == NetworkStatus.Fail)
                    {
                        FSendingStatus = NetworkStatus.Sending;
                        SendAll(item.Message);
                    }

                    // Only Success removes the item, and only from the queue it was peeked from.
                    if (FSendingStatus == NetworkStatus.Success)
                    {
                        switch (iFrom)
                        {
                            case MessageImportanceLevel.Low:
                                FLowImportanceQueue.Dequeue();
                                break;
                            case MessageImportanceLevel.Medium:
                                FMediumImportanceQueue.Dequeue();
                                break;
                            case MessageImportanceLevel.High:
                                FHighImportanceQueue.Dequeue();
                                break;
                        }                        
                    }
                    else
                    {
                        //Если цикл упал, то мы очищаем очередь полностью
                        if (FLowImportanceQueue.Count != 0)
                            FLowImportanceQueue.Clear();

                        // An RPCConfirmFinish is not retried. The head of the medium queue is
                        // removed and the message is reported through OnMessageCancelled.
                        if (item.Message is RPCConfirmFinish)
                        {
                            FMediumImportanceQueue.Dequeue();
                            if (OnMessageCancelled != null)
                                OnMessageCancelled(item.Message);
                        }

                        sleep = true;
                    }
                }
                // Sleeps after the lock is released, so other threads can queue messages during
                // the one-second pause before the retry.
                if (sleep)
                    Thread.Sleep(1000);
            }
        }

        #region ITrpc_managerEvents Members

        /// <summary>
        /// Raised only after the client reports a valid UserID, not when its socket is accepted.
        /// </summary>
        public event Action<ManagerUser> OnClientConnected;
        public event Action<ManagerUser> OnClientDisconnected;
        public event Action<ManagerUser, RPCMessage> OnMessageReceived;
        public event Action<RPCMessage> OnMessageCancelled;

        #endregion
    }
}
