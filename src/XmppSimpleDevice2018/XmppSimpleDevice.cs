/*
 * Runs an XMPP account as a device that publishes the user's own profile and availability and
 * watches contacts' presence. KeepAliveProc builds a connected XmppClient inside an AsyncLocked
 * holder, refreshes the own profile, then pings the server, and every later client use takes that
 * holder's reader lock. The nested peer feature carries availability and absence text in two
 * places: it is packed into the avatar bytes and into status text through Hack, and decoded again
 * when presence or vCards arrive. A decoded status code of 20 marks a profile change rather than
 * an availability value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Peers;
using Properties;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Extensions;
using UC.Common.Graphics;
using UC.Common.Graphics.Primitives;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.Platform;
using UC.Common.Utils;
using XMPPEngineer;
using XMPPEngineer.Client;
using XMPPEngineer.Core;
using XMPPEngineer.Extensions;
using XMPPEngineer.Im;

namespace Device.XmppSimple
{
    [DeviceDescription("XMPP", DeviceType = DeviceType.Xmpp)]
    public class XmppSimpleDevice : DeviceBase, IDisposable
    {
        /// <summary>
        /// Holds the single XmppClient; UpdateLoginInfo and ResetLoginInfo replace it, and all
        /// other access goes through reader locks on it.
        /// </summary>
        private readonly AsyncLocked<XmppClient> m_LockedClient = new AsyncLocked<XmppClient>();
        private readonly XmppPeerFeature m_Feature;
        /// <summary>
        /// Resource name made of the platform kind and the current Unix seconds, so each device
        /// instance connects with its own resource; HandleStatusChanged compares against it to tell
        /// its own presence echoes from other sessions.
        /// </summary>
        private readonly string m_Resource = string.Format("{0}_{1}", Platform.Current.Kind, DateTimeUtils.GetCurrentUnixTimestampSeconds());

        public XmppSimpleDevice()
          : base(DeviceType.Xmpp)
        {
            this.m_Feature = new XmppPeerFeature(this);
        }
        /// <summary>
        /// Only the peer feature is offered; any other feature type yields null.
        /// </summary>
        public override IFeature GetFeature(FeatureType type)
        {
            return type != FeatureType.Peer ? null : this.m_Feature;
        }
        private AsyncLocked<XmppClient> LockedClient { get { return this.m_LockedClient; } }
        /// <summary>
        /// The login info passed in as initial state is the Credentials object built by InnerLoad.
        /// </summary>
        protected override async Task KeepAliveProc(DeviceBase.KeepAliveState arg)
        {
            Credentials credentials = (Credentials)arg.InitialState;
            try
            {
                // True only when a new client was created and connected; an already connected
                // client gives false, so the profile refresh and the IsReady flag run once per new
                // connection.
                bool provided = await this.UpdateLoginInfo(credentials);
                if (provided)
                {
                    await this.m_Feature.RefreshMyProfile();
                    this.IsReady = true;
                }
                // Pings the account's own domain under the reader lock; a failing ping ends up in
                // the catch below.
                await this.MonitorConnection();
            }
            catch (Exception x)
            {
                // Any failure logs, drops the client so the next pass builds a new one, and
                // rethrows to the caller.
                Logger.Exception(x);
                await this.ResetLoginInfo();
                throw;
            }
        }
        private Task MonitorConnection()
        {
            return this.LockedClient.ReaderLock(x => x.PingAsync(x.Jid.Domain), true);
        }
        /// <summary>
        /// Builds the Credentials object that KeepAliveProc later receives as its initial state.
        /// </summary>
        protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
        {
            Credentials data = new Credentials();
            data.SetPassword(cfg.Password);
            string username, domain;
            // When the username is in email form, its two parts are stored through SetDomain and
            // SetUsername in that order; UpdateLoginInfo passes GetUsername first and GetDomain
            // second to the client constructor, so the setter order here and that call must be
            // kept in step.
            bool successful = cfg.Username.SplitEmailString(out username, out domain);
            if (successful)
            {
                data.SetDomain(username);
                data.SetUsername(domain);
            }
            else
            {
                // Without the email form, the username and domain fields of the configuration are
                // used as they are, in the same setter order.
                data.SetDomain(cfg.Username);
                data.SetUsername(cfg.Domain);
            }
            return Task.FromResult<object>(data);
        }
        protected override Task InnerUnload(bool reset)
        {
            return this.ResetLoginInfo();
        }
        /// <summary>
        /// Disposes the current client and empties the holder, so the next keep-alive pass has to
        /// connect again.
        /// </summary>
        private async Task ResetLoginInfo()
        {
            try
            {
                // Errors from Dispose are logged and swallowed so the holder is still cleared.
                await this.LockedClient.UpdateObject(x =>
                {
                    try
                    {
                        if (x != null)
                        {
                            x.Dispose();
                        }
                    }
                    catch (Exception error)
                    {
                        Logger.Exception(error);
                    }
                    return Task.FromResult<XmppClient>(null);
                });
            }
            finally
            {
                // Runs in finally so the device reports not ready even when clearing the client
                // fails.
                this.IsReady = false;
            }
        }
        /// <summary>
        /// Keeps a connected client and reports false; otherwise creates, wires and connects a new
        /// client and reports true, with the tuple pairing the result and the client to hold.
        /// </summary>
        private Task<bool> UpdateLoginInfo(Credentials settings)
        {
            return this.LockedClient.UpdateObjectForResult(x =>
            {
                if (x != null && x.Connected)
                {
                    return Task.FromResult(new Tuple<bool, XmppClient>(false, x));
                }
                // Event handlers are attached before Connect so traffic and presence from the
                // first exchange are seen.
                XmppClient xmpp = new XmppClient(settings.GetUsername(), settings.GetDomain(), settings.GetPassword());
                xmpp.Im.Core.Sent += this.OnXmppSent;
                xmpp.Im.Core.Received += this.OnXmppReceived;
                xmpp.ActivityChanged += this.OnActivityChanged;
                xmpp.MoodChanged += this.OnMoodChanged;
                xmpp.StatusChanged += this.OnStatusChanged;
                xmpp.AvatarChanged += this.OnAvatarChanged;
                // Every incoming subscription request is accepted.
                xmpp.SubscriptionRequest = this.OnSubscriptionRequest;
                // Connects under this device's own resource name.
                xmpp.Connect(this.m_Resource);
                return Task.FromResult(new Tuple<bool, XmppClient>(true, xmpp));
            });
        }
        private void OnXmppSent(object sender, XmppCore.TraceEventArgs e)
        {
            DataLogger.Log(base.DeviceType.ToString(), DataDirection.Out, e.Xml);
        }
        private void OnXmppReceived(object sender, XmppCore.TraceEventArgs e)
        {
            DataLogger.Log(base.DeviceType.ToString(), DataDirection.In, e.Xml);
        }
        private async void OnAvatarChanged(object sender, AvatarChangedEventArgs args)
        {
            try
            {
                await this.m_Feature.HandleAvatarChanged(this, args);
            }
            catch (Exception x)
            {
                Logger.Exception(x);
            }
        }
        private bool OnSubscriptionRequest(Jid jid)
        {
            return true;
        }
        /// <summary>
        /// Runs as an async void event handler, so exceptions are caught and logged here rather
        /// than lost.
        /// </summary>
        private async void OnStatusChanged(object sender, StatusEventArgs args)
        {
            try
            {
                await this.LockedClient.ReaderLock(client => this.m_Feature.HandleStatusChanged(client, args), true);
            }
            catch (Exception x)
            {
                Logger.Exception(x);
            }
        }
        private void OnMoodChanged(object sender, MoodChangedEventArgs e) { }
        private void OnActivityChanged(object sender, ActivityChangedEventArgs e) { }
        /// <summary>
        /// Disposes only the peer feature; the client is disposed through InnerUnload and
        /// ResetLoginInfo.
        /// </summary>
        public void Dispose()
        {
            this.m_Feature?.Dispose();
        }
        /// <summary>
        /// Plain holder for password, username and domain, filled by InnerLoad.
        /// </summary>
        private class Credentials
        {
            private string m_Password;
            private string m_Username;
            private string m_Domain;
            public string GetPassword()
            {
                return this.m_Password;
            }
            public void SetPassword(string value)
            {
                this.m_Password = value;
            }
            public string GetUsername()
            {
                return this.m_Username;
            }
            public void SetUsername(string value)
            {
                this.m_Username = value;
            }
            public string GetDomain()
            {
                return this.m_Domain;
            }
            public void SetDomain(string value)
            {
                this.m_Domain = value;
            }
        }
        /// <summary>
        /// Peer feature that keeps the own profile and availability cached, encodes them into
        /// avatar and status, and tracks which JIDs are monitored.
        /// </summary>
        private class XmppPeerFeature : PeerFeature<XmppSimpleDevice>
        {
            private readonly RawImage m_DefaultAvatar;
            /// <summary>
            /// Edge length in pixels of the square box uploaded avatars are resized to fit.
            /// </summary>
            public const int AvatarSize = 96;
            /// <summary>
            /// Maps each monitored JID to its peer id, compared without case; InnerMonitorPeer
            /// stores peer.Id for both.
            /// </summary>
            private readonly ConcurrentDictionary<string, string> m_MonitoredJids = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Last availability bundle seen per JID, kept even for JIDs not yet monitored so
            /// CreateMonitoredPeer can seed new peers with it.
            /// </summary>
            private readonly ConcurrentDictionary<string, Bundle> m_MonitoredJidInfo = new ConcurrentDictionary<string, Bundle>(StringComparer.OrdinalIgnoreCase);
            private PeerProfile m_Profile;
            /// <summary>
            /// Cached own availability, set by RefreshMyProfile and by every
            /// OnMyAvailabilityChanged call.
            /// </summary>
            private AvailabilityPair m_Availability;
            public XmppPeerFeature(XmppSimpleDevice device)
              : base(device)
            {
                this.m_DefaultAvatar = ImageSet.FromResourcesOfCallingAssembly(Resources.ResourceName).Images.First().Value;
            }
            public override PeerFeatureCap[] Caps
            {
                get
                {
                    return new PeerFeatureCap[] { PeerFeatureCap.Profile, PeerFeatureCap.Availability };
                }
            }
            /// <summary>
            /// Folds the richer common availability into three XMPP values: Away and BeRightBack
            /// become Away, Busy, Meeting, OutOfOffice and InAVideoCall become DoNotDisturb, and
            /// every other value, Available included, becomes Online.
            /// </summary>
            private static XMPPEngineer.Im.Availability ToImAvailability(UC.Common.Availability x)
            {
                switch (x)
                {
                    case UC.Common.Availability.Away:
                    case UC.Common.Availability.BeRightBack:
                        return XMPPEngineer.Im.Availability.Away;
                    case UC.Common.Availability.Busy:
                    case UC.Common.Availability.Meeting:
                    case UC.Common.Availability.OutOfOffice:
                    case UC.Common.Availability.InAVideoCall:
                        return XMPPEngineer.Im.Availability.DoNotDisturb;
                    default:
                        return XMPPEngineer.Im.Availability.Online;
                }
            }
            public override Task UpdateMyAvailability(AvailabilityPair availability)
            {
                return this.UpdateMyAvailability(availability, true, true);
            }
            /// <summary>
            /// sendPhoto re-uploads the avatar with the availability packed into it; encodeStatus
            /// chooses between packed status text and the plain absence text.
            /// </summary>
            private Task UpdateMyAvailability(AvailabilityPair availability, bool sendPhoto, bool encodeStatus)
            {
                return this.Device.LockedClient.ReaderLock(async x =>
                {
                    var imAvailability = ToImAvailability(availability.Availability);
                    if (sendPhoto)
                    {
                        // Without an own photo the bundled default avatar is sent, and the flag
                        // tells readers to drop it again after decoding.
                        RawImage theAvatar = this.m_Profile.Photo ?? this.m_DefaultAvatar;
                        bool useDefault = this.m_Profile.Photo == null;
                        // Requires m_Profile to be set, which RefreshMyProfile does once the
                        // client is connected.
                        var imageBytes = Hack.EncodeImage(theAvatar.Buffer, availability.Availability, availability.AbsenceText, useDefault);
                        using (MemoryStream ms = new MemoryStream(imageBytes))
                        {
                            await x.SetvCardAvatarAsync(ms, theAvatar.MimeType);
                        }
                    }
                    // Packed text carries the availability value as its code, so other sessions
                    // read it in HandleStatusChanged.
                    string text = encodeStatus ?
                        Hack.EncodeString(availability.AbsenceText, (int)availability.Availability) : availability.AbsenceText;
                    await x.SetStatusAsync(imAvailability, text);
                }, true);
            }
            /// <summary>
            /// Uploads the new profile's photo under the reader lock, then raises the own-profile
            /// event.
            /// </summary>
            public override async Task UpdateMyProfile(PeerProfile info)
            {
                // bind frequently changed information to the avatar
                PhotoUploadClosure closure = new PhotoUploadClosure();
                closure.profile = info;
                closure.owner = this;
                await this.Device.LockedClient.ReaderLock(closure.UploadPhotoAsync, true);
                this.OnMyProfileChanged();
            }
            public override Task<PeerProfile> FetchMyProfile()
            {
                return Task.FromResult(this.m_Profile);
            }
            public override Task<AvailabilityPair> FetchMyAvailability()
            {
                return Task.FromResult(this.m_Availability);
            }
            /// <summary>
            /// Adds the peer's id as a roster contact; without a client the result is Detached, and
            /// the own JID is rejected as Invalid.
            /// </summary>
            protected override async Task<MonitorResult> InnerMonitorPeer(
                Peer peer)
            {
                var jid = peer.Id;
                var result = await this.Device.LockedClient.ReaderLockForResult(
                    async x =>
                    {
                        if (x == null)
                        {
                            return MonitorResult.Detached;
                        }
                        if (jid.Equals(x.Me, StringComparison.OrdinalIgnoreCase))
                        {
                            return MonitorResult.Invalid;
                        }
                        await x.AddContactAsync(new Jid(jid));
                        return MonitorResult.Valid;
                    }, true);
                // The JID is recorded whatever the result above, so status updates reach the peer
                // later.
                this.m_MonitoredJids.AddOrUpdate(jid, y => peer.Id, (y, z) => peer.Id);
                return result;
            }
            /// <summary>
            /// Only forgets the JID locally; the roster contact added when monitoring started
            /// stays.
            /// </summary>
            protected override Task InnerUnmonitorPeer(Peer peer)
            {
                string jid;
                this.m_MonitoredJids.TryRemove(peer.Id, out jid);
                return Task.CompletedTask;
            }
            public override Task<Peer[]> FetchPeers()
            {
                return this.Device.LockedClient.ReaderLockForResult(client => this.FetchPeers(client), true);
            }
            /// <summary>
            /// Loads the whole roster and picks the first peer whose id matches exactly, with case
            /// counting.
            /// </summary>
            public override async Task<Peer> FetchPeerById(string id)
            {
                return (await this.FetchPeers()).FirstOrDefault(x => (x.Id == id));
            }
            /// <summary>
            /// Peers without an IM address yield null; otherwise the vCard is fetched and any
            /// availability packed into its avatar is applied.
            /// </summary>
            public override async Task<PeerProfile> FetchPeerProfile(Peer peer)
            {
                string jid;
                if (!peer.TryGetImAddress(out jid))
                {
                    return null;  // nothing can be known
                }
                var profile = await this.FetchPeerProfile(jid);
                // bind frequently changed information to the avatar
                UC.Common.Availability availability;
                string absence;
                bool useDefault;
                // A decodable avatar updates the peer's availability; when it was marked as the
                // default image, the photo is dropped so callers see no photo.
                if ((profile?.Photo != null) &&
                    Hack.DecodeImage(profile.Photo.Buffer,
                      out availability, out absence, out useDefault))
                {
                    this.OnStatusChanged(jid, new AvailabilityPair(availability, absence));
                    if (useDefault)
                    {
                        profile.Photo = null;
                    }
                }
                return profile;
            }
            /// <summary>
            /// New monitored peers start with the last cached availability for their JID, if one
            /// was seen.
            /// </summary>
            protected override MonitoredPeer CreateMonitoredPeer(Peer peer)
            {
                var monitoredPeer = new DevicePeer(peer);
                var jid = peer.ImAddress;
                Bundle bundle;
                if (!string.IsNullOrEmpty(jid) && this.m_MonitoredJidInfo.TryGetValue(jid, out bundle))
                {
                    monitoredPeer.Info.UpdateFrom(bundle);
                }
                return monitoredPeer;
            }
            private Task<PeerProfile> FetchPeerProfile(string jid = null)
            {
                return this.Device.LockedClient.ReaderLockForResult(client => this.FetchPeerProfile(client, jid), false);
            }
            /// <summary>
            /// Pushes the availability to the monitored peer, if any, and caches it for
            /// CreateMonitoredPeer.
            /// </summary>
            private void OnStatusChanged(string jid, AvailabilityPair availability)
            {
                Bundle bundle = new Bundle(new Dictionary<string, object>
                {
                    { PeerBundleKeys.Availability, availability }
                });
                string peerId;
                if (this.m_MonitoredJids.TryGetValue(jid, out peerId))
                {
                    this.GetMonitoredPeerById(peerId)?.Info.UpdateFrom(bundle);
                }
                this.m_MonitoredJidInfo[jid] = bundle;
            }
            public Task HandleAvatarChanged(XmppSimpleDevice device, AvatarChangedEventArgs e)
            {
                return Task.CompletedTask;
            }
            /// <summary>
            /// Handles every incoming presence, own and contacts', and ignores any status text that
            /// Hack cannot decode.
            /// </summary>
            public async Task HandleStatusChanged(XmppClient client, StatusEventArgs e)
            {
                Logger.Debug(
                    string.Format(Resources.OnStatusChanged,
                        e.Jid.Node, e.Status.Availability, e.Status.Message));
                string ownJid = client.Me;
                var jid = string.Concat(e.Jid.Node, '@', e.Jid.Domain).ToLower();
                bool isMe = jid.Equals(ownJid, StringComparison.OrdinalIgnoreCase);
                int code;
                string absence;
                if (Hack.DecodeString(e.Status.Message, out code, out absence))
                {
                    // Code 20 is sent by UploadPhotoAsync after a profile change; for the own
                    // account the cached profile is reloaded, and monitored peers are told to
                    // refetch.
                    if (code == 20)
                    {   // profile changed
                        try
                        {
                            if (isMe)
                            {
                                var profile = await this.FetchPeerProfile(jid);
                                if (((profile.Photo != null) &&
                                        Hack.DecodeImage(profile.Photo.Buffer,
                                          out UC.Common.Availability availability, out string unused, out bool useDefault)) &&
                                      useDefault)
                                {
                                    profile.Photo = null;
                                }
                                this.m_Profile = profile;
                                this.OnMyProfileChanged();
                            }
                            if (this.m_MonitoredJids.TryGetValue(jid, out string peerId))
                            {
                                this.GetMonitoredPeerById(peerId)?.RaiseProfileChanged();
                            }
                        }
                        catch (Exception x)
                        {
                            Logger.Exception(x);
                        }
                    }
                    else
                    {   // availability changed
                        // Any other code is taken as the availability value written by
                        // UpdateMyAvailability.
                        UC.Common.Availability availability = (UC.Common.Availability)code;
                        var availabilityPair = new AvailabilityPair(availability, absence);
                        if (isMe &&
                            ((this.m_Availability.Availability != availability) ||
                                (this.m_Availability.AbsenceText != absence)))
                        {
                            this.OnMyAvailabilityChanged(availabilityPair);
                            // another client changed availability
                            if (e.Jid.Resource != base.Device.m_Resource)
                            {
                                await this.UpdateMyAvailability(availabilityPair, false, false);
                            }
                        }
                        // Contacts and the own account both get their availability cached and
                        // forwarded.
                        this.OnStatusChanged(jid, availabilityPair);
                    }
                }
            }
            /// <summary>
            /// Reloads the own vCard, restores availability from the avatar, republishes presence
            /// and raises both own events; KeepAliveProc calls it after each new connection.
            /// </summary>
            public async Task RefreshMyProfile()
            {
                string absence = null;
                this.m_Profile = await this.FetchPeerProfile();
                bool useDefault;
                // The out variable declared in this condition stays in scope, so the else branch
                // below can assign it.
                if ((this.m_Profile?.Photo != null) &&
                    Hack.DecodeImage(
                        this.m_Profile.Photo.Buffer,
                        out UC.Common.Availability availability,
                        out absence,
                        out useDefault))
                {
                    if (useDefault)
                    {
                        this.m_Profile.Photo = null;
                    }
                }
                else
                {
                    // An avatar that cannot be decoded means Available with null absence text.
                    availability = UC.Common.Availability.Available;
                }
                this.m_Availability = new AvailabilityPair(availability, absence);
                // Presence is sent with plain absence text and without re-uploading the photo.
                await this.UpdateMyAvailability(this.m_Availability, false, false);
                this.OnMyAvailabilityChanged(this.m_Availability);
                this.OnMyProfileChanged();
            }
            /// <summary>
            /// Keeps the cached availability in step with every raised change.
            /// </summary>
            protected override void OnMyAvailabilityChanged(AvailabilityPair availability)
            {
                base.OnMyAvailabilityChanged(availability);
                this.m_Availability = availability;
            }
            /// <summary>
            /// Converts each roster item into a Peer.
            /// </summary>
            private async Task<Peer[]> FetchPeers(XmppClient client)
            {
                var roster = await client.GetRosterAsync();
                var list = roster.Select(this.ConvertXmppPeer);
                return list.ToArray();
            }
            /// <summary>
            /// The JID text fills two of the Peer constructor arguments, and InnerMonitorPeer later
            /// treats Peer.Id as a JID.
            /// </summary>
            private Peer ConvertXmppPeer(RosterItem item)
            {
                var info = new ContactInfo(null, item.Name, null);
                var contact = Device.CreateContact(info);
                return new Peer(this, item.Jid.ToString(),
                    contact, item.Jid.ToString(), null, false);
            }

            /// <summary>
            /// Carries the profile and its owning feature into the reader-locked upload.
            /// </summary>
            private class PhotoUploadClosure
            {
                public PeerProfile profile;
                public XmppPeerFeature owner;
                public async Task UploadPhotoAsync(XmppClient client)
                {
                    var profile = this.profile;
                    RawImage theAvatar = profile.Photo ?? this.owner.m_DefaultAvatar;
                    bool useDefault = profile.Photo == null;
                    try
                    {
                        // A new photo is scaled to fit a 96 by 96 box on white; a failure keeps
                        // the original image but sets the default flag so readers discard it.
                        if (profile.Photo != null)
                        {
                            using (var image = GraphicsEngine.Default.CreateImage(profile.Photo))
                            using (var imageForUpload = image.ResizeToFit(
                                AvatarSize, AvatarSize, UcColor.White))
                            {
                                theAvatar = imageForUpload.ToRawImage();
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        Logger.Exception(x);
                        useDefault = true;
                    }
                    // The current cached availability and absence text are packed into the
                    // uploaded avatar together with the default flag.
                    var imageBytes = Hack.EncodeImage(theAvatar.Buffer, this.owner.m_Availability.Availability, this.owner.m_Availability.AbsenceText, useDefault);
                    using (MemoryStream ms = new MemoryStream(imageBytes))
                    {
                        await client.SetvCardAvatarAsync(ms, theAvatar.MimeType);
                    }
                    // Caches a clone of the new profile, with its photo removed when the default
                    // flag is set.
                    this.owner.m_Profile = (PeerProfile)this.profile.Clone();
                    this.owner.m_Profile.Photo = useDefault ? null : this.owner.m_Profile.Photo;
                    // bind frequently changed information to the avatar
                    string text = Hack.EncodeString(
                        this.owner.m_Availability.AbsenceText, 20);
                    // Status text is packed with code 20, so other sessions and contacts reload
                    // this profile in HandleStatusChanged.
                    await client.SetStatusAsync(ToImAvailability(this.owner.m_Availability.Availability), text);
                }
            }

            /// <summary>
            /// Without a client the result is null; without a jid the account's own JID is used.
            /// </summary>
            private async Task<PeerProfile> FetchPeerProfile(XmppClient client, string jid = null)
            {
                if (client == null)
                {
                    return null;
                }
                jid = jid ?? client.Me;
                var vCard = await client.GetvCardAsync(jid);
                XNamespace ns = XMPP.VCardNameSpace;
                // Reads the first BINVAL and TYPE element in the vCard namespace.
                var binaryValue = vCard.Descendants(ns + XMPP.BinValueTag).
                    Select(element => (string)element).FirstOrDefault();
                var mimeType = vCard.Descendants(ns + XMPP.MimeTypeTag).
                    Select(element => (string)element).FirstOrDefault();
                var profile = new PeerProfile();
                // A vCard without photo data yields an empty profile rather than null.
                if (binaryValue == null)
                {
                    return profile;
                }
                // The Base64 photo is decoded, and its MIME type defaults to PNG when the vCard
                // gives none.
                profile.Photo = new RawImage(Convert.FromBase64String(
                    binaryValue), mimeType ?? Mime.Png);
                return profile;
            }
        }
    }
}
