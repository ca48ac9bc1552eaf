// Stand-in for the host application's SDK (UC.Common, Peers), which is not served anywhere: the members that the
// device calls; Load, Unload, MonitorPeer and UnmonitorPeer are the host's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peers;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Device.Features;
using UC.Common.Graphics;
using UC.Common.Logging;

namespace UC.Common.Device
{
    public enum DeviceType
    {
        Xmpp
    }

    public class DeviceDescriptionAttribute : Attribute
    {
        public DeviceDescriptionAttribute(string name)
        {
        }
        public DeviceType DeviceType { get; set; }
    }

    public record DeviceLoadInfo(string Username, string Password, string Domain = null);

    public abstract class DeviceBase
    {
        private PeriodicTimer m_Timer;
        private Task m_KeepAlive = Task.CompletedTask;

        protected DeviceBase(DeviceType type)
        {
            this.DeviceType = type;
        }
        public DeviceType DeviceType { get; }
        public bool IsReady { get; protected set; }
        public abstract IFeature GetFeature(FeatureType type);
        protected abstract Task<object> InnerLoad(DeviceLoadInfo info);
        protected abstract Task InnerUnload(bool reset);
        protected abstract Task KeepAliveProc(KeepAliveState state);
        public Contact CreateContact(ContactInfo info)
        {
            return new Contact(info);
        }
        // Runs the keep-alive once, then every 30 seconds until Unload.
        public async Task Load(DeviceLoadInfo info)
        {
            KeepAliveState state = new KeepAliveState(await this.InnerLoad(info));
            await this.RunKeepAlive(state);
            this.m_Timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            this.m_KeepAlive = this.KeepAliveLoop(state, this.m_Timer);
        }
        public async Task Unload(bool reset)
        {
            this.m_Timer?.Dispose();
            await this.m_KeepAlive;
            await this.InnerUnload(reset);
        }
        private async Task KeepAliveLoop(KeepAliveState state, PeriodicTimer timer)
        {
            while (await timer.WaitForNextTickAsync())
            {
                await this.RunKeepAlive(state);
            }
        }
        private async Task RunKeepAlive(KeepAliveState state)
        {
            try
            {
                await this.KeepAliveProc(state);
            }
            catch (Exception x)
            {
                Logger.Exception(x);
            }
        }

        public record KeepAliveState(object InitialState);
    }
}

namespace UC.Common.Device.Features
{
    public interface IFeature : IDisposable
    {
    }

    public enum FeatureType
    {
        Peer
    }

    public enum PeerFeatureCap
    {
        Profile,
        Availability
    }

    public abstract class PeerFeature<T> : IFeature where T : DeviceBase
    {
        private readonly ConcurrentDictionary<string, MonitoredPeer> m_MonitoredPeers = new ConcurrentDictionary<string, MonitoredPeer>();

        protected PeerFeature(T device)
        {
            this.Device = device;
        }
        public enum MonitorResult
        {
            Valid,
            Invalid,
            Detached
        }
        public event EventHandler<AvailabilityPair> MyAvailabilityChanged;
        public event EventHandler MyProfileChanged;
        protected T Device { get; }
        public abstract PeerFeatureCap[] Caps { get; }
        public abstract Task UpdateMyAvailability(AvailabilityPair availability);
        public abstract Task UpdateMyProfile(PeerProfile info);
        public abstract Task<PeerProfile> FetchMyProfile();
        public abstract Task<AvailabilityPair> FetchMyAvailability();
        public abstract Task<Peer[]> FetchPeers();
        public abstract Task<Peer> FetchPeerById(string id);
        public abstract Task<PeerProfile> FetchPeerProfile(Peer peer);
        protected abstract Task<MonitorResult> InnerMonitorPeer(Peer peer);
        protected abstract Task InnerUnmonitorPeer(Peer peer);
        protected abstract MonitoredPeer CreateMonitoredPeer(Peer peer);
        public async Task<MonitorResult> MonitorPeer(Peer peer)
        {
            MonitorResult result = await this.InnerMonitorPeer(peer);
            if (result == MonitorResult.Valid)
            {
                this.m_MonitoredPeers[peer.Id] = this.CreateMonitoredPeer(peer);
            }
            return result;
        }
        public Task UnmonitorPeer(Peer peer)
        {
            this.m_MonitoredPeers.TryRemove(peer.Id, out _);
            return this.InnerUnmonitorPeer(peer);
        }
        public MonitoredPeer GetMonitoredPeerById(string id)
        {
            return this.m_MonitoredPeers.GetValueOrDefault(id);
        }
        protected virtual void OnMyAvailabilityChanged(AvailabilityPair availability)
        {
            this.MyAvailabilityChanged?.Invoke(this, availability);
        }
        protected virtual void OnMyProfileChanged()
        {
            this.MyProfileChanged?.Invoke(this, EventArgs.Empty);
        }
        public virtual void Dispose()
        {
            this.m_MonitoredPeers.Clear();
        }
    }
}

namespace UC.Common.Contacts
{
    public record ContactInfo(string Id, string Name, string Email);

    public record Contact(ContactInfo Info);
}

namespace Peers
{
    public static class PeerBundleKeys
    {
        public const string Availability = "Availability";
    }

    public record Peer(IFeature Feature, string Id, Contact Contact, string ImAddress, object Data, bool IsSelf)
    {
        public bool TryGetImAddress(out string address)
        {
            address = this.ImAddress;
            return !string.IsNullOrEmpty(address);
        }
    }

    public class PeerProfile : ICloneable
    {
        public RawImage Photo { get; set; }
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    public abstract class MonitoredPeer
    {
        protected MonitoredPeer(Peer peer)
        {
            this.Peer = peer;
        }
        public event EventHandler ProfileChanged;
        public Peer Peer { get; }
        public Bundle Info { get; } = new Bundle(new Dictionary<string, object>());
        public void RaiseProfileChanged()
        {
            this.ProfileChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DevicePeer : MonitoredPeer
    {
        public DevicePeer(Peer peer)
          : base(peer)
        {
        }
    }
}
