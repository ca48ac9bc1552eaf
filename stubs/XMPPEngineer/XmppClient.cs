// Replacement for the XMPPEngineer client library, which NuGet does not serve: the calls and events that the
// device uses, over plain TCP to port 5222 with SASL PLAIN; IQ calls are answered by matching the reply's id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using XMPPEngineer.Core;
using XMPPEngineer.Extensions;
using XMPPEngineer.Im;

namespace XMPPEngineer
{
    public class Jid
    {
        private readonly string m_Jid;

        public Jid(string jid)
        {
            this.m_Jid = jid;
            string[] parts = jid.Split('/', 2);
            this.Resource = parts.ElementAtOrDefault(1);
            this.Domain = parts[0].Substring(parts[0].IndexOf('@') + 1);
            this.Node = parts[0].Contains('@') ? parts[0].Split('@')[0] : null;
        }
        public string Node { get; }
        public string Domain { get; }
        public string Resource { get; }
        public override string ToString()
        {
            return this.m_Jid;
        }
    }
}

namespace XMPPEngineer.Core
{
    // The stream's trace: every stanza sent and received.
    public class XmppCore
    {
        public event EventHandler<TraceEventArgs> Sent;
        public event EventHandler<TraceEventArgs> Received;
        internal void Trace(bool sent, string xml)
        {
            (sent ? this.Sent : this.Received)?.Invoke(this, new TraceEventArgs(xml));
        }

        public record TraceEventArgs(string Xml);
    }
}

namespace XMPPEngineer.Client
{
    public class XmppClient : IDisposable
    {
        private static readonly XNamespace Client = "jabber:client", Sasl = "urn:ietf:params:xml:ns:xmpp-sasl",
            Bind = "urn:ietf:params:xml:ns:xmpp-bind", Roster = "jabber:iq:roster", VCard = "vcard-temp";
        // The presence <show/> of each Availability, by its value.
        private static readonly string[] Shows = { null, null, "away", "chat", "dnd", "xa" };
        private readonly ConcurrentDictionary<string, TaskCompletionSource<XElement>> m_Calls = new ConcurrentDictionary<string, TaskCompletionSource<XElement>>();
        private readonly (string Hostname, string Username, string Password) m_Account;
        private TcpClient m_Tcp;
        private XmlReader m_Reader;
        private int m_LastId;

        public XmppClient(string hostname, string username, string password)
        {
            this.m_Account = (hostname, username, password);
        }
        public event EventHandler<StatusEventArgs> StatusChanged;
        /// <summary>
        /// This stub never raises AvatarChanged, MoodChanged or ActivityChanged, whereas the
        /// library raises them when a contact publishes a new avatar, mood or activity.
        /// </summary>
        public event EventHandler<AvatarChangedEventArgs> AvatarChanged;
        public event EventHandler<MoodChangedEventArgs> MoodChanged;
        public event EventHandler<ActivityChangedEventArgs> ActivityChanged;
        // Asked for each subscription request; true accepts it.
        public Func<Jid, bool> SubscriptionRequest { get; set; }
        public XmppIm Im { get; } = new XmppIm();
        public bool Connected { get; private set; }
        public Jid Jid { get; private set; }
        public string Me
        {
            get { return this.Jid.Node + "@" + this.Jid.Domain; }
        }
        public void Connect(string resource)
        {
            this.m_Tcp = new TcpClient(this.m_Account.Hostname, 5222);
            this.OpenStream();
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + this.m_Account.Username + "\0" + this.m_Account.Password));
            this.Send(new XElement(Sasl + "auth", new XAttribute("mechanism", "PLAIN"), credentials));
            if (this.ReadElement().Name != Sasl + "success")
            {
                this.Dispose();
                throw new AuthenticationException("The server refused the credentials of " + this.m_Account.Username + ".");
            }
            this.OpenStream();
            this.Connected = true;
            new Thread(this.ReadStanzas) { IsBackground = true }.Start();
            XElement bound = this.Request("set", null, new XElement(Bind + "bind", new XElement(Bind + "resource", resource))).Result;
            this.Jid = new Jid(bound.Descendants(Bind + "jid").Single().Value);
            this.Request("get", null, new XElement(Roster + "query"));
            this.Send(new XElement(Client + "presence"));
        }
        public Task PingAsync(string to)
        {
            return this.Request("get", to, new XElement((XNamespace)"urn:xmpp:ping" + "ping"));
        }
        public async Task<XElement> GetvCardAsync(string jid)
        {
            return (await this.Request("get", jid, new XElement(VCard + "vCard"))).Element(VCard + "vCard");
        }
        public Task SetvCardAvatarAsync(Stream stream, string mimeType)
        {
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            XElement photo = new XElement(VCard + "PHOTO", new XElement(VCard + "TYPE", mimeType), new XElement(VCard + "BINVAL", Convert.ToBase64String(buffer.ToArray())));
            return this.Request("set", null, new XElement(VCard + "vCard", photo));
        }
        public Task SetStatusAsync(Availability availability, string message)
        {
            string show = Shows[(int)availability];
            this.Send(new XElement(Client + "presence", show == null ? null : new XElement(Client + "show", show), message == null ? null : new XElement(Client + "status", message)));
            return Task.CompletedTask;
        }
        public async Task AddContactAsync(Jid jid)
        {
            await this.Request("set", null, new XElement(Roster + "query", new XElement(Roster + "item", new XAttribute("jid", jid))));
            this.Send(new XElement(Client + "presence", new XAttribute("to", jid), new XAttribute("type", "subscribe")));
        }
        public async Task<IEnumerable<RosterItem>> GetRosterAsync()
        {
            XElement reply = await this.Request("get", null, new XElement(Roster + "query"));
            return reply.Descendants(Roster + "item").Select(x => new RosterItem(new Jid((string)x.Attribute("jid")), (string)x.Attribute("name"))).ToList();
        }
        public void Dispose()
        {
            this.Connected = false;
            this.m_Tcp.Dispose();
        }
        private Task<XElement> Request(string type, string to, XElement query)
        {
            string id = "c" + Interlocked.Increment(ref this.m_LastId);
            TaskCompletionSource<XElement> call = new TaskCompletionSource<XElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            this.m_Calls[id] = call;
            this.Send(new XElement(Client + "iq", new XAttribute("type", type), new XAttribute("id", id), to == null ? null : new XAttribute("to", to), query));
            if (!this.Connected)
            {
                call.TrySetException(new IOException("Not connected."));
            }
            return call.Task;
        }
        private void Send(object stanza)
        {
            string xml = stanza is XElement element ? element.ToString(SaveOptions.DisableFormatting) : (string)stanza;
            byte[] bytes = Encoding.UTF8.GetBytes(xml);
            lock (this.m_Calls)
            {
                this.m_Tcp.GetStream().Write(bytes, 0, bytes.Length);
            }
            this.Im.Core.Trace(true, xml);
        }
        private void OpenStream()
        {
            this.Send("<?xml version='1.0'?><stream:stream xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0' to='" + this.m_Account.Hostname + "'>");
            this.m_Reader = XmlReader.Create(this.m_Tcp.GetStream());
            this.m_Reader.MoveToContent();
            this.ReadElement();  // the stream's features
        }
        // Reads the next stanza and not past it: the server may wait for an answer.
        private XElement ReadElement()
        {
            do
            {
                if (!this.m_Reader.Read() || this.m_Reader.NodeType == XmlNodeType.EndElement)
                {
                    throw new IOException("The server closed the stream.");
                }
            }
            while (this.m_Reader.NodeType != XmlNodeType.Element);
            using (XmlReader subtree = this.m_Reader.ReadSubtree())
            {
                XElement element = XElement.Load(subtree);
                this.Im.Core.Trace(false, element.ToString(SaveOptions.DisableFormatting));
                return element;
            }
        }
        private void ReadStanzas()
        {
            try
            {
                while (true)
                {
                    this.OnStanza(this.ReadElement());
                }
            }
            catch (Exception x)
            {
                this.Connected = false;
                foreach (TaskCompletionSource<XElement> call in this.m_Calls.Values)
                {
                    call.TrySetException(new IOException("The connection has ended.", x));
                }
            }
        }
        private void OnStanza(XElement stanza)
        {
            string type = (string)stanza.Attribute("type");
            string from = (string)stanza.Attribute("from");
            if (stanza.Name == Client + "iq" && (type == "result" || type == "error") && this.m_Calls.TryRemove((string)stanza.Attribute("id"), out var call))
            {
                if (type == "error")
                {
                    call.SetException(new InvalidOperationException("The server answered with an error: " + stanza));
                }
                else
                {
                    call.SetResult(stanza);
                }
            }
            else if (stanza.Name == Client + "iq" && (type == "get" || type == "set"))
            {
                this.Send(new XElement(Client + "iq", new XAttribute("type", "result"), stanza.Attribute("id"), from == null ? null : new XAttribute("to", from)));
            }
            else if (stanza.Name != Client + "presence" || from == null)
            {
                return;
            }
            else if (type == "subscribe" && this.SubscriptionRequest?.Invoke(new Jid(from)) == true)
            {
                this.Send(new XElement(Client + "presence", new XAttribute("to", from), new XAttribute("type", "subscribed")));
            }
            else if (type == null || type == "unavailable")
            {
                int show = Math.Max((int)Availability.Online, Array.IndexOf(Shows, (string)stanza.Element(Client + "show"), 2));
                Status status = new Status(type == null ? (Availability)show : Availability.Offline, (string)stanza.Element(Client + "status"));
                this.StatusChanged?.Invoke(this, new StatusEventArgs(new Jid(from), status));
            }
        }
    }
}

namespace XMPPEngineer.Im
{
    public enum Availability
    {
        Offline,
        Online,
        Away,
        Chat,
        DoNotDisturb,
        ExtendedAway
    }

    public class XmppIm
    {
        public XmppCore Core { get; } = new XmppCore();
    }

    public record Status(Availability Availability, string Message);

    public record StatusEventArgs(Jid Jid, Status Status);

    public record RosterItem(Jid Jid, string Name);
}

namespace XMPPEngineer.Extensions
{
    public record AvatarChangedEventArgs;

    public record MoodChangedEventArgs;

    public record ActivityChangedEventArgs;
}
