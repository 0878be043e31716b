/*
 * Binds the TCP server to the external data provider. Client RPC messages go to handlers that read
 * or update provider data, and provider change events become RPC messages pushed to matching
 * connections. Connections are looked up in serv.Connections and serv.Sessions under serv.Sync,
 * and each push also caches the sent values on the Connection. A ZoneManager takes driver, zone
 * and GPS events from the provider and reports zone and motion events back to it, while entity
 * changes tell it which driver holds a job.
 */
using System;
using Router;
using LanveRix.RPC;
using LanveRix.Messages;
using LanveRix.Messages.Data;
using LanveRix.Data;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using LanveRix.Host.ZoneModule;
using System.Drawing;
using System.IO;
using LanveRix.External;

namespace LanveRix.Host
{
    public class Logic : IDisposable
    {
        /// <summary>
        /// Chunk size in bytes for RPCImageStream messages. A 10000-byte image goes out as chunks
        /// at offsets 0, 4096 and 8192, with lengths 4096, 4096 and 1808.
        /// </summary>
        const int ImageStreamLength = 4096;

        readonly Server serv;
        readonly Router.Router router;
        readonly LanveRix.External.IDataProvider data;
        private readonly ZoneManager FZoneManager;

        /// <summary>
        /// ZoneManager is created first because its handlers are subscribed to provider events and
        /// its events to provider methods. Server events are hooked last, once all handlers are in
        /// place.
        /// </summary>
        public Logic(Server server, LanveRix.External.IDataProvider data)
        {
            FZoneManager = new ZoneManager();
            FZoneManager.OnRequestLastPositions += RequestForDriverPositions;
            FZoneManager.OnDriverDidNotReturnToZone += data.DriverDidNotReturnToZone;
            FZoneManager.OnDriverLeftZone += data.DriverLeftZone;
            FZoneManager.OnDriverReturnedToZone += data.DriverReturnedToZone;
            FZoneManager.OnDriverMotionStart += data.DriverStartedMoving;
            FZoneManager.OnDriverMotionEnd += data.DriverFinishedMoving;

            serv = server;
            this.data = data;
            router = new Router.Router();
            this.data.NewState += NewState;
            this.data.NewStates += NewStates;
            this.data.OnNewEventNotes += NewEventNotes;
            this.data.NewEntity += NewEntity;
            this.data.NewCrewActivity += NewCrewActivity;
            this.data.OnActiveDriversChange += FZoneManager.HandleDrivers;
            this.data.OnZoneSelectionChange += FZoneManager.HandleZoneList;
            this.data.OnZonesChange += FZoneManager.HandleZonePolygons;
            this.data.OnGPSData += FZoneManager.HandleGPS;
            this.data.OnZoneSettingsChange += SetZoneSettings;
            this.data.OnMotionSettingsChange += SetMotionSettings;
            serv.GotMessage += GotMessage;
            serv.LostClient += LostClient;
        }

        public void Dispose()
        {
            FZoneManager.Dispose();
            data.NewState -= NewState;
            data.NewStates -= NewStates;
            data.NewEntity -= NewEntity;
            data.OnNewEventNotes -= NewEventNotes;
            data.NewCrewActivity -= NewCrewActivity;
            serv.GotMessage -= GotMessage;
            serv.LostClient -= LostClient;
            ((IDisposable)data).Dispose();
        }

        /// <summary>
        /// Reports a dropped client to the provider only when it had both a login and a session.
        /// Connections that never logged in, or whose Login was cleared by a relogin elsewhere, are
        /// ignored.
        /// </summary>
        void LostClient(Connection client)
        {
            if (client == null) { return; }

            if (string.IsNullOrEmpty(client.Login)) { return; }
            if (string.IsNullOrEmpty(client.Session)) { return; }

            data.Lost(client.Login, client.Session);
        }

        /// <summary>
        /// Every non-null message refreshes LastReceived, pings included, before dispatch by
        /// concrete type. Unrecognised message types are otherwise ignored.
        /// </summary>
        void GotMessage(Connection c, RPCMessage msg)
        {
            if (msg == null) { return; }
            c.LastReceived = DateTime.Now;

            if (msg is RPCPing) { GotPing(c, (RPCPing)msg); }
            else if (msg is RPCLogin) { GotLogin(c, (RPCLogin)msg); }
            else if (msg is RPCGPS) { GotGPS(c, (RPCGPS)msg); }
            else if (msg is RPCCrew) { GotCrew(c, (RPCCrew)msg); }
            else if (msg is RPCState) { GotState(c, (RPCState)msg); }
            else if (msg is RPCEntity) { GotEntity(c, (RPCEntity)msg); }
            else if (msg is RPCCrewActivity) { GotCrewActivity(c, (RPCCrewActivity)msg); }
            else if (msg is RPCEntityImageRequest) { GotEntityImageRequest(c, (RPCEntityImageRequest)msg); }
        }

        /// <summary>
        /// No reply is needed; receiving the ping already refreshed LastReceived in GotMessage.
        /// </summary>
        void GotPing(Connection c, RPCPing msg) { }

        /// <summary>
        /// A login with both fields filled is checked by the provider, and the session is then
        /// bound to this connection. A missing login or session acts as a logout.
        /// </summary>
        void GotLogin(Connection c, RPCLogin msg)
        {
            if (!string.IsNullOrEmpty(msg.Login) && !string.IsNullOrEmpty(msg.Session))
            {
                if (data.Login(msg.Login, msg.Session))
                {
                    lock (serv.Sync)
                    {
                        Connection previous;
                        // Sessions maps each session id to one connection. If another connection
                        // already holds the session, it is disconnected and replaced. If this same
                        // connection logs in again with the same session, nothing is sent.
                        if (serv.Sessions.TryGetValue(msg.Session, out previous))
                        {
                            if (!c.Equals(previous))
                            {
                                // Clearing the old connection's Login first makes LostClient
                                // return early if it runs for that connection, so the provider is
                                // not told that a login which just reconnected was lost.
                                if (previous != null && previous.Login == msg.Login) { previous.Login = ""; }
                                if (previous != null) { serv.DisconnectSync(previous); }
                                serv.Sessions[msg.Session] = c;
                                c.Session = msg.Session;
                                c.Login = msg.Login;
                                GotLoginSuccess(c);
                            }
                        }
                        else
                        {
                            serv.Sessions.Add(msg.Session, c);
                            c.Session = msg.Session;
                            c.Login = msg.Login;
                            GotLoginSuccess(c);
                        }
                    }
                }
            }
            else
            {
                // Logout path: unbinds the session, informs the provider using the old values,
                // then clears both fields so that later LostClient calls skip this connection.
                lock (serv.Sync)
                {
                    if (!string.IsNullOrEmpty(c.Session) && serv.Sessions.ContainsKey(c.Session))
                    {
                        serv.Sessions.Remove(c.Session);
                    }
                }

                data.Lost(c.Login, c.Session);
                c.Login = "";
                c.Session = "";
            }
        }

        /// <summary>
        /// Sends the login acknowledgement and activity colours. It then pushes this client's full
        /// current picture in order: entity with persons and images, state list, current state,
        /// crew activity and event notes.
        /// </summary>
        void GotLoginSuccess(Connection c)
        {
            serv.Send(c, new RPCLogedOn());

            RPCActivityData activity = new RPCActivityData(data.GetActivityColours(c.Login, c.Session));
            serv.Send(c, activity);

            NewEntity(c.Login, c.Session, data.GetEntity(c.Login, c.Session));
            NewStates(c.Login, c.Session);
            NewState(c.Login, c.Session, data.GetState(c.Login, c.Session));
            NewCrewActivity(c.Login, c.Session, data.GetCrewActivity(c.Login, c.Session));
            NewEventNotes(c.Login, c.Session);
        }

        void GotGPS(Connection c, RPCGPS msg)
        {
            Location loc = msg.Location;
            data.SetGPS(c.Login, loc);
            c.LastLocation = loc;
            RouteClient(c);
        }

        void GotEntity(Connection c, RPCEntity msg) { }

        /// <summary>
        /// If the reported state has the same ID as the provider's current state, nothing is
        /// stored. The connection's cached ActiveState is sent back instead, so the client gets its
        /// current state and age again.
        /// </summary>
        void GotState(Connection c, RPCState msg)
        {
            if (msg == null) { return; }
            if (msg.State == null) { return; }
            State lastState = data.GetState(c.Login, c.Session);
            if (lastState != null)
            {
                if (lastState.ID == msg.State.ID)
                {
                    NewState(c.Login, c.Session, c.ActiveState);
                    return;
                }
            }
            
            data.SetState(c.Login, c.Session, msg.State);
        }

        void GotCrew(Connection c, RPCCrew msg) { }

        void GotCrewActivity(Connection c, RPCCrewActivity msg)
        {
            data.SetCrewActivity(c.Login, c.Session, msg.Activity, DateTime.Now, DateTime.Now, msg.Tag);
        }

        /// <summary>
        /// Captures the entity active at request time and runs the transfer through delegate
        /// BeginInvoke on a thread-pool thread, so the message handler returns at once. Requests
        /// made with no active entity are dropped.
        /// </summary>
        void GotEntityImageRequest(Connection c, RPCEntityImageRequest msg)
        {
            if (c.ActiveEntity == null) { return; }
            Action<Connection, Entity, RPCEntityImageRequest> act = GotEntityImageRequestAsync;
            act.BeginInvoke(c, c.ActiveEntity, msg, null, null);
        }

        void GotEntityImageRequestAsync(Connection c, Entity obj, RPCEntityImageRequest msg)
        {
            // An ID of 0 selects every image of the entity; any other ID selects only the matching
            // picture.
            List<Picture> images = data.GetEntityImages(obj).Where(n => n.ID == msg.ID || msg.ID == 0).ToList();
            foreach (Picture picture in images)
            {
                byte[] image = null;
                bool istrans = false;
                // Square requests use Height for both sides. Non-square requests are scaled to
                // Width by Height and flagged with istrans in each chunk.
                if (msg.Width == msg.Height)
                {
                    image = GetScaledImage(picture.Data, msg.Height, msg.Height);
                }
                else
                {
                    image = GetScaledImage(picture.Data, msg.Width, msg.Height);
                    istrans = true;
                }

                for (int i = 0; i < image.Length; i += ImageStreamLength)
                {
                    int len = ImageStreamLength;
                    if (i + len > image.Length) { len = image.Length - i; }
                    byte[] data = new byte[len];
                    Array.Copy(image, i, data, 0, len);
                    RPCImageStream str = new RPCImageStream(picture.ID, i, image.Length, istrans, data);
                    // Checked before each chunk: if the client's active entity has changed since
                    // the request, or a send fails, the whole transfer stops, remaining pictures
                    // included.
                    if (!object.Equals(c.ActiveEntity, obj)) { return; }
                    if (!serv.Send(c, str)) { return; }
                    // Pauses 10 ms between chunks, spreading the stream out over time.
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Sends to the single connection whose login and session both match. The lookup, the
        /// caching of ActiveState and the send all happen under serv.Sync, and nothing happens when
        /// no connection matches.
        /// </summary>
        void NewState(string login, string session, State newstate)
        {
            Connection c;
            lock (serv.Sync)
            {
                c = serv.Connections.Where(i => i.Login == login && i.Session == session).FirstOrDefault();
                if (c == null) { return; }
                c.ActiveState = newstate;

                TimeSpan stateage = data.GetStateTimeStamp(login, session, newstate);
                RPCState msg = new RPCState(newstate, stateage);
                serv.Send(c, msg);
            }
        }

        void NewStates(string login, string session)
        {
            // Empty login and session together mean a broadcast to every connection. Otherwise a
            // connection matches on login or on session alone, and each gets its own state list
            // from the provider.
            bool any = (string.IsNullOrEmpty(login) && string.IsNullOrEmpty(session));
            List<Connection> cons;
            lock (serv.Sync)
            {
                cons = serv.Connections.Where(i => any || i.Login == login || i.Session == session).ToList();
                foreach (Connection c in cons)
                {
                    RPCStates msg = new RPCStates(data.GetStates(c.Login, c.Session));
                    serv.Send(c, msg);
                }
            }
        }

        /// <summary>
        /// Caches the entity with its activity, persons and images on the matching connection and
        /// sends them as four messages in that order. A null entity resets the activity to
        /// NoAction.
        /// </summary>
        void NewEntity(string login, string session, Entity entity)
        {
            TimeSpan stateage = data.GetStateTimeStamp(login, session, null);
            Connection c;
            lock (serv.Sync)
            {
                if (data == null) { return; }
                c = serv.Connections.Where(i => i.Login == login && i.Session == session).FirstOrDefault();
                if (c == null) { return; }
                c.ActiveEntity = entity;
                if (entity != null) { c.ActiveActivity = data.GetCrewActivity(login, session); }
                else { c.ActiveActivity = CrewActivity.NoAction; }
                c.LastActivity = DateTime.Now;
                c.ActivePersons = data.GetPersons(login, session, entity).ToList();
                c.ActiveImages = data.GetEntityImages(entity).ToList();

                RPCEntity rpcEntityMessage = new RPCEntity(c.ActiveEntity);
                RPCCrewActivity rpcActivityMessage = new RPCCrewActivity(c.ActiveActivity, stateage);
                RPCPerson rpcPersonMessage = new RPCPerson(c.ActivePersons);
                RPCEntityImages rpcImageMessage = new RPCEntityImages(c.ActiveImages);

                serv.Send(c, rpcEntityMessage);
                serv.Send(c, rpcActivityMessage);
                serv.Send(c, rpcPersonMessage);
                serv.Send(c, rpcImageMessage);
            }

            // Outside the lock, the zone manager learns whether this driver holds a job. No entity
            // releases the driver, an entity without a location is registered at latitude 0,
            // longitude 0, and any other entity at its own coordinates. If no connection matched,
            // the earlier return skips this step.
            if (entity == null) 
            {
                FZoneManager.SetDriverReleased(login);
                return; 
            }

            
            if (entity.Location == null)
            {
                FZoneManager.SetDriverAcquired(login, 0, 0);
                return;
            }
            FZoneManager.SetDriverAcquired(login, entity.Location.Latitude, entity.Location.Longitude);
        }

        /// <summary>
        /// Like NewState, this updates ActiveActivity on the single connection matching both login
        /// and session. It sends the activity with the state age, which is read before locking.
        /// </summary>
        void NewCrewActivity(string login, string session, CrewActivity activity)
        {
            TimeSpan stateage = data.GetStateTimeStamp(login, session, null);
            Connection c;
            lock (serv.Sync)
            {
                c = serv.Connections.Where(i => i.Login == login && i.Session == session).FirstOrDefault();
                if (c == null) { return; }
                c.ActiveActivity = activity;

                RPCCrewActivity msg = new RPCCrewActivity(c.ActiveActivity, stateage);
                serv.Send(c, msg);
            }
        }

        /// <summary>
        /// Letterboxes the image into a black newwidth by newheight canvas, keeping the aspect
        /// ratio, and returns it JPEG-encoded. Example: 800x600 into 200x200 gives ratios 0.25 and
        /// 0.333; 0.25 is used, so the image is drawn at 200x150 with left 0 and top 25.
        /// </summary>
        byte[] GetScaledImage(byte[] input, int newwidth, int newheight)
        {
            using (MemoryStream ms = new MemoryStream(input))
            {
                using (Bitmap b = new Bitmap(ms))
                {
                    using (Bitmap img = new Bitmap(newwidth, newheight))
                    {
                        using (Graphics g = Graphics.FromImage(img))
                        {
                            g.FillRectangle(System.Drawing.Brushes.Black, 0, 0, newwidth, newheight);
                            int width = b.Width;
                            int height = b.Height;

                            float widthRatio = (float)newwidth / width;
                            float heightRatio = (float)newheight / height;

                            // The smaller ratio keeps the whole source inside the canvas. The
                            // leftover space on one axis is split evenly as black borders.
                            float ratio = Math.Min(widthRatio, heightRatio);

                            float newWidth = width * ratio;
                            float newHeight = height * ratio;

                            float newLeft = (newwidth - newWidth) / 2;
                            float newTop = (newheight - newHeight) / 2;

                            g.DrawImage(b, newLeft, newTop, newWidth, newHeight);
                            using (MemoryStream s = new MemoryStream())
                            {
                                img.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);
                                return s.ToArray();
                            }
                        }
                    }
                }
            }
        }

        void RouteClient(Connection c)
        {
            if (c == null) { return; }
            if (c.ActiveEntity == null) { return; }
            Location dest = c.ActiveEntity.Location;
        }

        void RequestForDriverPositions()
        {
            FZoneManager.HandleDriverPositions(data.GetLastDriverPositions());
        }

        /// <summary>
        /// Copies the three zone timeouts from the provider into the zone manager whenever zone
        /// settings change.
        /// </summary>
        void SetZoneSettings()
        {
            FZoneManager.DriverLeftZoneTimeout = data.GetDriverLeftZoneTimeout();
            FZoneManager.DriverReturnedToZoneTimeout = data.GetDriverReturnedToZoneTimeout();
            FZoneManager.DriverDidNotReturnToZoneTimeout = data.GetDriverNotReturnedToZoneTimeout();
        }

        /// <summary>
        /// Each distance comes with an enabled flag through an out parameter; both distances are
        /// set before the enabled flags.
        /// </summary>
        void SetMotionSettings()
        {
            bool startenabled;
            FZoneManager.MovementStartDistance = data.GetMovementStartDistance(out startenabled);
            bool endenabled;
            FZoneManager.MovementEndDistance   = data.GetMovementEndDistance(out endenabled);
            FZoneManager.MotionStartEnabled = startenabled;
            FZoneManager.MotionEndEnabled   = endenabled;
        }

        /// <summary>
        /// Uses the same targeting as NewStates: empty login and session broadcast to all,
        /// otherwise connections match by login or session. Each connection gets its own notes.
        /// </summary>
        void NewEventNotes(string login, string session)
        {
            bool any = (string.IsNullOrEmpty(login) && string.IsNullOrEmpty(session));
            List<Connection> cons;
            lock(serv.Sync)
            {
                cons = serv.Connections.Where(i => any || i.Login == login || i.Session == session).ToList();
                foreach(Connection c in cons)
                {
                    RPCEventNotes msg = new RPCEventNotes(data.GetEventNotes(c.Login, c.Session));
                    serv.Send(c, msg);
                }
            }
        }
    }
}
