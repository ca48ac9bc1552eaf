/*
 * Each test signs devices in through Load, as the host would, with the accounts alice, bob and
 * carol and the password "secret", then takes the Peer feature and checks what the tests expect of
 * availability, photos, the roster and monitoring, plus the Hack encoding on its own. xUnit builds
 * a new instance of this class for each test and calls Dispose after it, so m_Devices and m_Text
 * belong to a single test. Test parallelization is turned off because every test shares the same
 * server and the same accounts, so two tests could otherwise overwrite each other's status.
 * Eventually polls wherever a value can only arrive later through presence from the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peers;
using SkiaSharp;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Graphics;
using Xunit;
using MonitorResult = UC.Common.Device.Features.PeerFeature<Device.XmppSimple.XmppSimpleDevice>.MonitorResult;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Device.XmppSimple.Tests;

// Loads devices as the host does, against the server of server/start.sh; unloads them after each test.
public class DeviceTests : IDisposable
{
    /// <summary>
    /// Holds every device that SignIn creates, including one whose Load left it not ready, so
    /// Dispose unloads each of them.
    /// </summary>
    private readonly List<XmppSimpleDevice> m_Devices = new List<XmppSimpleDevice>();
    // Unlike what earlier runs left on the server.
    private readonly string m_Text = "away " + DateTime.Now.Ticks;

    [Fact]
    public async Task SignsInWithFullAddressOrWithSeparateDomain()
    {
        Assert.True((await this.SignIn("alice@localhost")).IsReady);
        Assert.True((await this.SignIn("bob", domain: "localhost")).IsReady);
    }

    [Fact]
    public async Task WrongPasswordStaysNotReady()
    {
        // The test expects Load to finish without throwing on refused credentials and to leave
        // IsReady false.
        Assert.False((await this.SignIn("carol@localhost", "wrong")).IsReady);
    }

    [Fact]
    public async Task SignOutDisposesTheClient()
    {
        var device = await this.SignIn("alice@localhost");
        var feature = Feature(device);
        // The feature is taken before Unload, so this checks that a feature kept past sign-out
        // answers Detached instead of using the client that was disposed.
        await device.Unload(false);
        Assert.False(device.IsReady);
        Assert.Equal(MonitorResult.Detached, await feature.MonitorPeer(Contact(feature, "bob@localhost")));
    }

    [Fact]
    public async Task LogsTrafficBothWays()
    {
        var log = new StringWriter();
        var standardError = Console.Error;
        // DataLogger writes to standard error, so redirecting it captures the traffic log; its
        // "[{0} {1}] {2}" format with source "Xmpp" gives lines such as "[Xmpp Out] <presence…".
        Console.SetError(log);
        await this.SignIn("alice@localhost");
        // Standard error is restored before the asserts, so a failing assert does not leave the
        // log redirected.
        Console.SetError(standardError);
        Assert.Contains("[Xmpp Out] <presence", log.ToString());
        Assert.Contains("[Xmpp In] <iq", log.ToString());
    }

    [Fact]
    public async Task MyAvailabilityComesBackFromTheServer()
    {
        var alice = Feature(await this.SignIn("alice@localhost"));
        // AvailabilityPair is a record struct, so == compares both fields; raised starts at
        // default, (Available, null), which differs from busy.
        AvailabilityPair busy = new AvailabilityPair(Availability.Busy, this.m_Text), raised = default;
        alice.MyAvailabilityChanged += (sender, availability) => raised = availability;
        await alice.UpdateMyAvailability(busy);
        await Eventually(async () => (await alice.FetchMyAvailability()) == busy);
        Assert.Equal(busy, raised);
    }

    [Fact]
    public async Task MyPhotoIsStoredAs96SquareTaggedWithMyAvailability()
    {
        var alice = Feature(await this.SignIn("alice@localhost"));
        bool raised = false;
        alice.MyProfileChanged += (sender, e) => raised = true;
        await alice.UpdateMyProfile(new PeerProfile { Photo = Picture(200, 100) });
        await Eventually(async () => Size((await alice.FetchMyProfile()).Photo.Buffer) == (96, 96));
        Assert.True(Hack.DecodeImage((await alice.FetchMyProfile()).Photo.Buffer, out var availability, out var text, out var useDefault));
        // The tuples put three checks into one Equal: the decoded pair against
        // FetchMyAvailability, then useDefault, then whether MyProfileChanged was raised.
        Assert.Equal((await alice.FetchMyAvailability(), false, true), (new AvailabilityPair(availability, text), useDefault, raised));
    }

    [Fact]
    public async Task ContactsComeFromTheRoster()
    {
        var alice = Feature(await this.SignIn("alice@localhost"));
        await alice.MonitorPeer(Contact(alice, "carol@localhost"));
        Assert.Contains(await alice.FetchPeers(), x => x.Id == "carol@localhost");
        Assert.Equal("carol@localhost", (await alice.FetchPeerById("carol@localhost")).ImAddress);
    }

    [Fact]
    public async Task MonitoredContactReportsAvailabilityAndProfileChanges()
    {
        var alice = Feature(await this.SignIn("alice@localhost"));
        var bob = Feature(await this.SignIn("bob@localhost"));
        Assert.Equal(MonitorResult.Valid, await alice.MonitorPeer(Contact(alice, "bob@localhost")));
        var monitored = alice.GetMonitoredPeerById("bob@localhost");
        bool profileChanged = false;
        monitored.ProfileChanged += (sender, e) => profileChanged = true;
        var away = new AvailabilityPair(Availability.Away, this.m_Text);
        await bob.UpdateMyAvailability(away);
        // The Info indexer returns object, so Equals(object) is used: it compares the boxed
        // AvailabilityPair by value, where == on object would only compare references.
        await Eventually(async () => away.Equals(monitored.Info[PeerBundleKeys.Availability]));
        // An empty profile is enough here; the test only expects alice's monitored bob to raise
        // ProfileChanged.
        await bob.UpdateMyProfile(new PeerProfile());
        await Eventually(async () => profileChanged);
        await alice.UnmonitorPeer(monitored.Peer);
        // Monitoring one's own address is expected to give Invalid, and MonitorPeer then records
        // nothing for it.
        Assert.Equal(MonitorResult.Invalid, await alice.MonitorPeer(Contact(alice, "alice@localhost")));
        // The ?? makes a single assert check both ids: bob must be gone after UnmonitorPeer, and
        // alice must never have been added.
        Assert.Null(alice.GetMonitoredPeerById("bob@localhost") ?? alice.GetMonitoredPeerById("alice@localhost"));
    }

    [Fact]
    public async Task ContactProfileCarriesPhotoAndTaggedAvailability()
    {
        var bob = Feature(await this.SignIn("bob@localhost"));
        var meeting = new AvailabilityPair(Availability.Meeting, this.m_Text);
        await bob.UpdateMyAvailability(meeting);
        await Eventually(async () => (await bob.FetchMyAvailability()) == meeting);
        // The default avatar, tagged with the meeting; the status now says "profile changed" only.
        await bob.UpdateMyProfile(new PeerProfile());
        // Alice signs in only after bob's last change, so the meeting she sees can only come from
        // what the server already stores, not from a status change she received live.
        var alice = Feature(await this.SignIn("alice@localhost"));
        var peer = Contact(alice, "bob@localhost");
        // The default avatar is expected to give no photo to a contact, even though it carries the
        // tag.
        Assert.Null((await alice.FetchPeerProfile(peer)).Photo);
        await alice.MonitorPeer(peer);
        // No Eventually here: the availability is expected to be in Info as soon as MonitorPeer
        // returns.
        Assert.Equal(meeting, alice.GetMonitoredPeerById(peer.Id).Info[PeerBundleKeys.Availability]);
        await bob.UpdateMyProfile(new PeerProfile { Photo = Picture(200, 100) });
        Assert.Equal((96, 96), Size((await alice.FetchPeerProfile(peer)).Photo.Buffer));
        // Carol is expected to have no photo of her own.
        Assert.Null((await alice.FetchPeerProfile(Contact(alice, "carol@localhost"))).Photo);
    }

    [Fact]
    public async Task AnotherClientOfTheAccountTakesOverMyAvailability()
    {
        var first = Feature(await this.SignIn("alice@localhost"));
        await Task.Delay(1100);
        var second = Feature(await this.SignIn("alice@localhost"));
        AvailabilityPair outOfOffice = new AvailabilityPair(Availability.OutOfOffice, this.m_Text), raised = default;
        second.MyAvailabilityChanged += (sender, availability) => raised = availability;
        await first.UpdateMyAvailability(outOfOffice);
        // The value is set through the first client, but it is read and observed through the
        // second client of the same account.
        await Eventually(async () => (await second.FetchMyAvailability()) == outOfOffice);
        Assert.Equal(outOfOffice, raised);
    }

    [Fact]
    public void HackCarriesCodesInStatusTextAndTagsInImages()
    {
        // EncodeString("lunch", 3) gives "lunch", the marker and "3"; the decoder finds the marker
        // at index 5, so the text is "lunch" and the code is 3.
        Assert.True(Hack.DecodeString(Hack.EncodeString("lunch", 3), out int code, out string text));
        // A null text encodes as the marker followed by "20"; the marker then sits at index 0, and
        // because DecodeString needs an index above 0 to return text, the text comes back null
        // while the code is 20.
        Assert.True(Hack.DecodeString(Hack.EncodeString(null, 20), out int profileCode, out string noText));
        Assert.Equal((3, "lunch", 20, null), (code, text, profileCode, noText));
        // A null message and a text without the marker both give false, so plain status text is
        // never read as a code.
        Assert.False(Hack.DecodeString(null, out _, out _) || Hack.DecodeString("back at 3", out _, out _));
        byte[] image = Picture(10, 10).Buffer;
        // A plain PNG ends without ImageMarker, so ReadTag finds no tag and decoding fails.
        Assert.False(Hack.DecodeImage(image, out _, out _, out _));
        // EncodeImage first strips any existing tag through ReadTag, so tagging twice must give
        // the same bytes as tagging the bare image once.
        byte[] retagged = Hack.EncodeImage(Hack.EncodeImage(image, Availability.Busy, "call", false), Availability.Away, null, true);
        Assert.Equal(Hack.EncodeImage(image, Availability.Away, null, true), retagged);
        Assert.True(Hack.DecodeImage(retagged, out var availability, out text, out var useDefault));
        // Away with a null text and useDefault true is stored as the tag "1|1|"; its empty third
        // part decodes back to null, and the image still reads as 10×10 with the tag appended.
        Assert.Equal((Availability.Away, null, true, (10, 10)), (availability, text, useDefault, Size(retagged)));
    }

    private async Task<XmppSimpleDevice> SignIn(string username, string password = "secret", string domain = null)
    {
        XmppSimpleDevice device = new XmppSimpleDevice();
        this.m_Devices.Add(device);
        await device.Load(new DeviceLoadInfo(username, password, domain));
        return device;
    }
    private static PeerFeature<XmppSimpleDevice> Feature(XmppSimpleDevice device)
    {
        return (PeerFeature<XmppSimpleDevice>)device.GetFeature(FeatureType.Peer);
    }
    private static Peer Contact(PeerFeature<XmppSimpleDevice> feature, string jid)
    {
        return new Peer(feature, jid, null, jid, null, false);
    }
    private static RawImage Picture(int width, int height)
    {
        // A blank bitmap encoded as PNG; MimeType is left null because the tests only look at the
        // bytes.
        return new RawImage(new SKBitmap(width, height).Encode(SKEncodedImageFormat.Png, 100).ToArray(), null);
    }
    private static (int, int) Size(byte[] image)
    {
        // DecodeBounds reads only the header dimensions, which is enough to compare sizes without
        // decoding the pixels.
        SKImageInfo info = SKBitmap.DecodeBounds(image);
        return (info.Width, info.Height);
    }
    // Waits up to ten seconds for what presence brings.
    private static async Task Eventually(Func<Task<bool>> condition)
    {
        // The condition is polled up to 100 times, 100 ms apart; the final assert checks it once
        // more, so a value that arrives just after the last poll still passes.
        for (int i = 0; i < 100 && !await condition(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(await condition());
    }
    public void Dispose()
    {
        // Dispose is synchronous, so each Unload is waited on in turn, in the order the devices
        // were signed in.
        this.m_Devices.ForEach(x => x.Unload(false).Wait());
    }
}
