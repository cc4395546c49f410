// Stands in for Managed DirectX's DirectPlay (the networking library), which cannot be had
// here. A small working replacement: peer sessions over TCP on this machine's loopback
// (127.0.0.1 only, port from SHIPHO_DIRECTPLAY_PORT, default 2302). The host keeps the
// session and relays every message between the other peers. Host migration is not rebuilt:
// when the host leaves, the session ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Microsoft.DirectX.DirectPlay
{
    [Flags]
    public enum SendFlags
    {
        NoLoopback = 1,
        Guaranteed = 2
    }

    public enum FindHostsFlags
    {
        Sync = 1
    }

    public enum ConnectFlags
    {
        OkToQueryForAddressing = 1
    }

    public enum CancelFlags
    {
        AllOperations = 1
    }

    [Flags]
    public enum SessionFlags
    {
        MigrateHost = 1
    }

    public enum ResultCode
    {
        Success = 0,
        NoConnection,
        HostRejectedConnection,
        UserCancel
    }

    public struct ServiceProviderInformation
    {
        public Guid Guid;
        public string Name;
    }

    public class ApplicationDescription
    {
        public Guid GuidApplication { get; set; }
        public string SessionName { get; set; }
        public SessionFlags Flags { get; set; }
    }

    public class Address
    {
        public static readonly Guid ServiceProviderTcpIp = new Guid("1df63cd7-863d-4d5e-ab1d-30ca96e5086c");

        // Loopback port of the session this address points at; 0 means "use the setting".
        internal int Port;

        public Guid ServiceProvider { get; set; }

        // An address holds no socket or handle, so there is nothing to close.
        public void Dispose()
        {
        }
    }

    public class NetworkPacket
    {
        private readonly MemoryStream data = new MemoryStream();
        private int readPosition;

        public NetworkPacket()
        {
        }

        internal NetworkPacket(byte[] bytes)
        {
            data.Write(bytes, 0, bytes.Length);
        }

        // Enums go by their underlying type, everything else as its marshalled bytes.
        public void Write(ValueType value)
        {
            if (value is Enum)
                value = (ValueType)Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            byte[] bytes = new byte[Marshal.SizeOf(value)];
            IntPtr memory = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.StructureToPtr(value, memory, false);
                Marshal.Copy(memory, bytes, 0, bytes.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
            data.Write(bytes, 0, bytes.Length);
        }

        public void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            Write(bytes.Length);
            data.Write(bytes, 0, bytes.Length);
        }

        public object Read(Type type)
        {
            if (type == typeof(string))
                return Encoding.UTF8.GetString(Take((int)Read(typeof(int))));
            if (type.IsEnum)
                return Enum.ToObject(type, Read(Enum.GetUnderlyingType(type)));
            byte[] bytes = Take(Marshal.SizeOf(type));
            IntPtr memory = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, memory, bytes.Length);
                return Marshal.PtrToStructure(memory, type);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        internal byte[] ToArray()
        {
            return data.ToArray();
        }

        private byte[] Take(int count)
        {
            if (count < 0 || data.Length - readPosition < count)
                throw new EndOfStreamException("Read past the end of the network packet.");
            byte[] bytes = new byte[count];
            Buffer.BlockCopy(data.GetBuffer(), readPosition, bytes, 0, count);
            readPosition += count;
            return bytes;
        }
    }

    public class ConnectCompleteMessage
    {
        public ResultCode ResultCode { get; internal set; }
        public int LocalPlayerId { get; internal set; }
    }

    public class FindHostResponseMessage
    {
        public ApplicationDescription ApplicationDescription { get; internal set; }
        public Address AddressSender { get; internal set; }
        public Address AddressDevice { get; internal set; }
    }

    public class ReceiveMessage
    {
        public int SenderID { get; internal set; }
        public NetworkPacket ReceiveData { get; internal set; }
    }

    public class PlayerCreatedMessage
    {
        public int PlayerID { get; internal set; }
    }

    public class PlayerDestroyedMessage
    {
        public int PlayerID { get; internal set; }
    }

    public class HostMigratedMessage
    {
        public int NewHostID { get; internal set; }
    }

    public class ConnectCompleteEventArgs : EventArgs
    {
        public ConnectCompleteMessage Message { get; internal set; }
    }

    public class FindHostResponseEventArgs : EventArgs
    {
        public FindHostResponseMessage Message { get; internal set; }
    }

    public class ReceiveEventArgs : EventArgs
    {
        public ReceiveMessage Message { get; internal set; }
    }

    public class PlayerCreatedEventArgs : EventArgs
    {
        public PlayerCreatedMessage Message { get; internal set; }
    }

    public class PlayerDestroyedEventArgs : EventArgs
    {
        public PlayerDestroyedMessage Message { get; internal set; }
    }

    public class HostMigratedEventArgs : EventArgs
    {
        public HostMigratedMessage Message { get; internal set; }
    }

    public class SessionTerminatedEventArgs : EventArgs
    {
    }

    public delegate void ConnectCompleteEventHandler(object sender, ConnectCompleteEventArgs e);
    public delegate void FindHostResponseEventHandler(object sender, FindHostResponseEventArgs e);
    public delegate void ReceiveEventHandler(object sender, ReceiveEventArgs e);
    public delegate void PlayerCreatedEventHandler(object sender, PlayerCreatedEventArgs e);
    public delegate void PlayerDestroyedEventHandler(object sender, PlayerDestroyedEventArgs e);
    public delegate void HostMigratedEventHandler(object sender, HostMigratedEventArgs e);
    public delegate void SessionTerminatedEventHandler(object sender, SessionTerminatedEventArgs e);

    public class Peer
    {
        private enum Kind : byte
        {
            Query, Info, Join, Welcome, Reject, Created, Destroyed, Data
        }

        // One socket to another peer. A frame is: kind, two ints A and B, length-prefixed bytes.
        private sealed class Link
        {
            public readonly TcpClient Client;
            public int Id;
            public int A, B;        // of the frame last read
            public byte[] Data;
            private readonly BinaryReader reader;

            public Link(TcpClient client)
            {
                Client = client;
                client.NoDelay = true;
                reader = new BinaryReader(client.GetStream());
            }

            public void Send(Kind kind, int a, int b, byte[] data)
            {
                data = data ?? new byte[0];
                MemoryStream frame = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(frame);
                writer.Write((byte)kind);
                writer.Write(a);
                writer.Write(b);
                writer.Write(data.Length);
                writer.Write(data);
                lock (this)
                    Client.GetStream().Write(frame.GetBuffer(), 0, (int)frame.Length);
            }

            public void TrySend(Kind kind, int a, int b, byte[] data)
            {
                try
                {
                    Send(kind, a, b, data);
                }
                catch (Exception)
                {
                    // a broken socket is dropped by its own reading thread
                }
            }

            public Kind Read()
            {
                Kind kind = (Kind)reader.ReadByte();
                A = reader.ReadInt32();
                B = reader.ReadInt32();
                int length = reader.ReadInt32();
                if (length < 0 || length > (1 << 24))
                    throw new IOException("Bad frame.");
                Data = reader.ReadBytes(length);
                if (Data.Length != length)
                    throw new EndOfStreamException();
                return kind;
            }

            public void Close()
            {
                try
                {
                    Client.Client.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                Client.Close();
            }
        }

        private readonly object sync = new object();
        private readonly object raiseLock = new object();
        private readonly SynchronizationContext context;
        private volatile bool closed;

        private TcpListener listener;                  // set while hosting
        private ApplicationDescription session;        // the hosted session
        private readonly Dictionary<int, Link> links = new Dictionary<int, Link>();
        private int nextId = 1;

        private Link hostLink;                         // set while joined to another host
        private TcpClient joining;                     // set while a Connect is under way

        private int localId;
        private readonly List<int> players = new List<int>();

        public event ConnectCompleteEventHandler ConnectComplete;
        public event FindHostResponseEventHandler FindHostResponse;
        public event ReceiveEventHandler Receive;
        public event SessionTerminatedEventHandler SessionTerminated;
        public event PlayerCreatedEventHandler PlayerCreated;
        public event PlayerDestroyedEventHandler PlayerDestroyed;
#pragma warning disable 67
        public event HostMigratedEventHandler HostMigrated;
#pragma warning restore 67

        public Peer()
        {
            // Events are posted to the creating thread's context (the game's UI thread, whose
            // frame loop pumps messages); without one they run on the network threads.
            context = SynchronizationContext.Current;
            if (context != null && context.GetType() == typeof(SynchronizationContext))
                context = null;    // the bare context posts to the thread pool, losing order
        }

        /// <summary>
        /// Only one provider comes back, whatever enumAll is; DirectPlay's own Peer lists each
        /// service provider installed on the machine.
        /// </summary>
        public ServiceProviderInformation[] GetServiceProviders(bool enumAll)
        {
            ServiceProviderInformation tcp = new ServiceProviderInformation();
            tcp.Guid = Address.ServiceProviderTcpIp;
            tcp.Name = "TCP/IP (loopback only)";
            return new ServiceProviderInformation[] { tcp };
        }

        /// <summary>
        /// deviceAddress is ignored, and the session listens only on loopback at the port ReadPort
        /// gives. DirectPlay's own Peer listens on the adapters and port the device address names,
        /// so players on other machines can join.
        /// </summary>
        public void Host(ApplicationDescription applicationDescription, Address deviceAddress)
        {
            TcpListener opened = new TcpListener(IPAddress.Loopback, ReadPort());
            lock (sync)
            {
                CheckIdle();
                opened.Start();
                listener = opened;
                session = applicationDescription;
                // The host takes id 1 and each joiner the next number, and a number is never
                // reused. DirectPlay's own player ids are opaque values with no such order.
                localId = nextId++;
                players.Add(localId);
            }
            RaisePlayerCreated(localId);
            StartThread(delegate { Accept(opened); });
        }

        // Always answers before returning, whatever the flags; no session found raises nothing.
        public void FindHosts(ApplicationDescription applicationDescription, Address hostAddress,
            Address deviceAddress, NetworkPacket userEnumData, int enumCount, int retryInterval,
            int timeOut, FindHostsFlags flags)
        {
            // There is one query and no retries. hostAddress, userEnumData, enumCount and
            // retryInterval are ignored, and timeOut only bounds the wait for the answer, with
            // 2000 ms when it is 0 or less. DirectPlay's own Peer sends enumCount queries
            // retryInterval apart and can find sessions on other machines.
            int port = ReadPort();
            ApplicationDescription found = new ApplicationDescription();
            try
            {
                using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
                {
                    client.ReceiveTimeout = timeOut > 0 ? timeOut : 2000;
                    client.Connect(IPAddress.Loopback, port);
                    Link link = new Link(client);
                    link.Send(Kind.Query, 0, 0, null);
                    if (link.Read() != Kind.Info)
                        return;
                    NetworkPacket info = new NetworkPacket(link.Data);
                    found.GuidApplication = (Guid)info.Read(typeof(Guid));
                    found.SessionName = (string)info.Read(typeof(string));
                    found.Flags = (SessionFlags)info.Read(typeof(SessionFlags));
                }
            }
            catch (Exception)
            {
                return;
            }
            if (found.GuidApplication != applicationDescription.GuidApplication)
                return;
            FindHostResponseMessage message = new FindHostResponseMessage();
            message.ApplicationDescription = found;
            message.AddressSender = new Address { ServiceProvider = Address.ServiceProviderTcpIp, Port = port };
            message.AddressDevice = new Address { ServiceProvider = Address.ServiceProviderTcpIp };
            FindHostResponse?.Invoke(this, new FindHostResponseEventArgs { Message = message });
        }

        // Returns at once; ConnectComplete tells how it went.
        public void Connect(ApplicationDescription applicationDescription, Address hostAddress,
            Address deviceAddress, NetworkPacket userConnectData, ConnectFlags flags)
        {
            TcpClient client;
            lock (sync)
            {
                CheckIdle();
                client = joining = new TcpClient(AddressFamily.InterNetwork);
            }
            // Only hostAddress's port is used, and userConnectData and flags are ignored, so the
            // user is never asked for an address. With OkToQueryForAddressing, DirectPlay's own
            // Peer may show a dialog for missing address parts.
            int port = hostAddress != null && hostAddress.Port != 0 ? hostAddress.Port : ReadPort();
            Guid application = applicationDescription.GuidApplication;
            StartThread(delegate { Join(client, application, port); });
        }

        public void SendTo(int playerId, NetworkPacket packet, int timeOut, SendFlags flags)
        {
            // timeOut and the Guaranteed flag change nothing: every message goes over TCP and is
            // written before this returns. DirectPlay's own Peer sends in the background by
            // default, may drop a message sent without Guaranteed, and cancels one not sent within
            // timeOut.
            byte[] data = packet.ToArray();
            bool loopback = (flags & SendFlags.NoLoopback) == 0;
            Link host;
            lock (sync)
            {
                if (closed)
                    throw new ObjectDisposedException("Peer");
                if (listener == null && hostLink == null)
                    throw new InvalidOperationException("Not in a session.");
                host = hostLink;
            }
            if (host == null)
            {
                Relay(localId, playerId, data, loopback);
                return;
            }
            if (playerId != localId)
                host.Send(Kind.Data, localId, playerId, data);
            if (playerId == localId || (playerId == 0 && loopback))
                RaiseReceive(localId, data);
        }

        public void CancelAsyncOperation(CancelFlags flags)
        {
            TcpClient pending;
            lock (sync)
            {
                pending = joining;
                joining = null;
            }
            if (pending != null)
                pending.Close();
        }

        public void Dispose(bool disposing)
        {
            List<Link> open;
            lock (sync)
            {
                if (closed)
                    return;
                closed = true;
                open = new List<Link>(links.Values);
                links.Clear();
                if (hostLink != null)
                    open.Add(hostLink);
                hostLink = null;
                if (listener != null)
                    listener.Stop();
                listener = null;
            }
            CancelAsyncOperation(CancelFlags.AllOperations);
            foreach (Link link in open)
                link.Close();
        }

        private void CheckIdle()
        {
            if (closed)
                throw new ObjectDisposedException("Peer");
            if (listener != null || hostLink != null || joining != null)
                throw new InvalidOperationException("This peer is already in a session.");
        }

        private static int ReadPort()
        {
            int port;
            string setting = Environment.GetEnvironmentVariable("SHIPHO_DIRECTPLAY_PORT");
            if (int.TryParse(setting, out port) && port > 0 && port < 65536)
                return port;
            return 2302;
        }

        private static void StartThread(ThreadStart work)
        {
            Thread thread = new Thread(work);
            thread.IsBackground = true;
            thread.Start();
        }

        // Host side: one thread per incoming socket.
        private void Accept(TcpListener accepting)
        {
            try
            {
                while (true)
                {
                    TcpClient client = accepting.AcceptTcpClient();
                    StartThread(delegate { Serve(client); });
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            Link link = null;
            try
            {
                link = new Link(client);
                Kind kind = link.Read();
                if (kind == Kind.Query)
                {
                    NetworkPacket info = new NetworkPacket();
                    info.Write(session.GuidApplication);
                    info.Write(session.SessionName);
                    info.Write(session.Flags);
                    link.Send(Kind.Info, 0, 0, info.ToArray());
                    return;
                }
                if (kind != Kind.Join || link.Data.Length != 16 || new Guid(link.Data) != session.GuidApplication)
                {
                    link.Send(Kind.Reject, 0, 0, null);
                    return;
                }
                lock (sync)
                {
                    if (closed)
                        return;
                    // The newcomer learns its id and the players so far before anything else.
                    NetworkPacket known = new NetworkPacket();
                    known.Write(players.Count);
                    foreach (int id in players)
                        known.Write(id);
                    link.Id = nextId++;
                    link.Send(Kind.Welcome, link.Id, 0, known.ToArray());
                    foreach (Link other in links.Values)
                        other.TrySend(Kind.Created, link.Id, 0, null);
                    links.Add(link.Id, link);
                    players.Add(link.Id);
                }
                RaisePlayerCreated(link.Id);
                while (true)
                {
                    if (link.Read() == Kind.Data)
                        Relay(link.Id, link.B, link.Data, false);
                }
            }
            catch (Exception)
            {
                // the socket closed
            }
            finally
            {
                if (link != null)
                    Drop(link);
                else
                    client.Close();
            }
        }

        // Host side: a player left, so every remaining peer hears of it.
        private void Drop(Link link)
        {
            link.Close();
            lock (sync)
            {
                Link known;
                if (!links.TryGetValue(link.Id, out known) || known != link)
                    return;
                links.Remove(link.Id);
                players.Remove(link.Id);
                foreach (Link other in links.Values)
                    other.TrySend(Kind.Destroyed, link.Id, 0, null);
            }
            RaisePlayerDestroyed(link.Id);
        }

        // Host side: delivers a message from one player to one player, or to all others (0).
        private void Relay(int senderId, int targetId, byte[] data, bool loopback)
        {
            List<Link> targets = new List<Link>();
            lock (sync)
            {
                foreach (Link link in links.Values)
                {
                    if (link.Id != senderId && (targetId == 0 || targetId == link.Id))
                        targets.Add(link);
                }
            }
            foreach (Link link in targets)
                link.TrySend(Kind.Data, senderId, targetId, data);
            if ((targetId == 0 && (senderId != localId || loopback)) || targetId == localId)
                RaiseReceive(senderId, data);
        }

        // Joining side: runs on its own thread, then keeps reading from the host.
        private void Join(TcpClient client, Guid application, int port)
        {
            ResultCode failure = ResultCode.NoConnection;
            Link link = null;
            List<int> others = new List<int>();
            try
            {
                client.Connect(IPAddress.Loopback, port);
                client.ReceiveTimeout = 5000;
                link = new Link(client);
                link.Send(Kind.Join, 0, 0, application.ToByteArray());
                if (link.Read() != Kind.Welcome)
                {
                    failure = ResultCode.HostRejectedConnection;
                    throw new IOException("Rejected.");
                }
                client.ReceiveTimeout = 0;
                NetworkPacket known = new NetworkPacket(link.Data);
                int count = (int)known.Read(typeof(int));
                for (int i = 0; i < count; i++)
                    others.Add((int)known.Read(typeof(int)));
                lock (sync)
                {
                    if (joining != client)
                        throw new IOException("Cancelled.");
                    joining = null;
                    hostLink = link;
                    localId = link.A;
                    players.AddRange(others);
                    players.Add(localId);
                }
            }
            catch (Exception)
            {
                lock (sync)
                {
                    if (joining != client)
                        failure = ResultCode.UserCancel;
                    else
                        joining = null;
                }
                client.Close();
                RaiseConnectComplete(failure, 0);
                return;
            }
            foreach (int id in others)
                RaisePlayerCreated(id);
            RaisePlayerCreated(localId);
            RaiseConnectComplete(ResultCode.Success, localId);
            ReadFromHost(link);
        }

        private void ReadFromHost(Link link)
        {
            try
            {
                while (true)
                {
                    Kind kind = link.Read();
                    if (kind == Kind.Data)
                        RaiseReceive(link.A, link.Data);
                    else if (kind == Kind.Created)
                    {
                        lock (sync)
                            players.Add(link.A);
                        RaisePlayerCreated(link.A);
                    }
                    else if (kind == Kind.Destroyed)
                    {
                        lock (sync)
                            players.Remove(link.A);
                        RaisePlayerDestroyed(link.A);
                    }
                }
            }
            catch (Exception)
            {
                // the socket closed
            }
            link.Close();
            List<int> gone;
            lock (sync)
            {
                if (closed || hostLink != link)
                    return;
                hostLink = null;
                gone = new List<int>(players);
                gone.Remove(localId);
                players.Clear();
            }
            // The host is gone, and with it the session.
            foreach (int id in gone)
                RaisePlayerDestroyed(id);
            Raise(delegate { SessionTerminated?.Invoke(this, new SessionTerminatedEventArgs()); });
        }

        private void RaisePlayerCreated(int id)
        {
            PlayerCreatedMessage message = new PlayerCreatedMessage { PlayerID = id };
            Raise(delegate { PlayerCreated?.Invoke(this, new PlayerCreatedEventArgs { Message = message }); });
        }

        private void RaisePlayerDestroyed(int id)
        {
            PlayerDestroyedMessage message = new PlayerDestroyedMessage { PlayerID = id };
            Raise(delegate { PlayerDestroyed?.Invoke(this, new PlayerDestroyedEventArgs { Message = message }); });
        }

        private void RaiseConnectComplete(ResultCode result, int id)
        {
            ConnectCompleteMessage message = new ConnectCompleteMessage { ResultCode = result, LocalPlayerId = id };
            Raise(delegate { ConnectComplete?.Invoke(this, new ConnectCompleteEventArgs { Message = message }); });
        }

        private void RaiseReceive(int senderId, byte[] data)
        {
            ReceiveMessage message = new ReceiveMessage { SenderID = senderId, ReceiveData = new NetworkPacket(data) };
            Raise(delegate { Receive?.Invoke(this, new ReceiveEventArgs { Message = message }); });
        }

        // Events keep their order per peer, run one at a time, and stop once the peer is disposed.
        private void Raise(Action raise)
        {
            // Handlers never overlap here. DirectPlay's own Peer calls them on its worker threads,
            // where several can run at the same time.
            if (context != null)
                context.Post(delegate { Invoke(raise); }, null);
            else
                Invoke(raise);
        }

        private void Invoke(Action raise)
        {
            lock (raiseLock)
            {
                if (closed)
                    return;
                try
                {
                    raise();
                }
                catch (Exception)
                {
                    // a failing handler must not end a network thread or the session
                }
            }
        }
    }
}
