/*
 * Runs a console chat client that loads an XmppSimpleDevice from command-line account details,
 * watches its own availability and profile, then runs one command per input line until end of
 * input or "quit". Each line is split into at most three words and handed to Run, which picks an
 * action from the first word plus the word count. An exception from a command is printed and the
 * loop goes on. The device is unloaded and disposed only after the loop ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Device.XmppSimple;
using Peers;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Graphics;
using UC.Common.Misc;

namespace XmppHost;

// The host's part: loads the device with an account, prints what it reports, and takes a command a line.
public static class Program
{
    public static async Task Main(string[] args)
    {
        // A domain is optional, so two arguments are the minimum.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: XmppHost user@domain password | XmppHost user password domain");
            return;
        }
        XmppSimpleDevice device = new XmppSimpleDevice();
        PeerFeature<XmppSimpleDevice> feature = (PeerFeature<XmppSimpleDevice>)device.GetFeature(FeatureType.Peer);
        feature.MyAvailabilityChanged += (sender, availability) => Console.WriteLine("my availability: " + availability);
        feature.MyProfileChanged += (sender, e) => Console.WriteLine("my profile changed");
        // ElementAtOrDefault yields null when no third argument is given, so the two-argument
        // user@domain form passes a null domain.
        await device.Load(new DeviceLoadInfo(args[0], args[1], args.ElementAtOrDefault(2)));
        Console.WriteLine(device.IsReady ? "ready" : "not ready");
        string line;
        while ((line = Console.ReadLine()) != null && line != "quit")
        {
            try
            {
                // The limit of three keeps spaces in the last word, so "status Away out to lunch"
                // gives ["status", "Away", "out to lunch"].
                await Run(feature, line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception x)
            {
                Console.WriteLine("failed: " + x.Message);
            }
        }
        await device.Unload(false);
        device.Dispose();
    }

    private static async Task Run(PeerFeature<XmppSimpleDevice> feature, string[] words)
    {
        // The key joins the first word and the word count, so "monitor a@b" becomes "monitor 2"
        // and an empty line becomes " 0", which falls through to the usage text.
        string command = words.FirstOrDefault() + " " + words.Length;
        string jid = words.ElementAtOrDefault(1);
        // The peer is built from the second word for every command, so jid may be null here.
        Peer peer = new Peer(feature, jid, null, jid, null, false);
        // IsDefined rejects numbers that TryParse accepts but that name no member, such as "status
        // 99".
        if (command.StartsWith("status ") && Enum.TryParse(jid, true, out Availability availability) && Enum.IsDefined(availability))
        {
            await feature.UpdateMyAvailability(new AvailabilityPair(availability, words.ElementAtOrDefault(2)));
        }
        else if (command == "photo 2")
        {
            await feature.UpdateMyProfile(new PeerProfile { Photo = new RawImage(File.ReadAllBytes(jid), Mime.Png) });
        }
        else if (command == "me 1")
        {
            Console.WriteLine("me: {0}, {1}", await feature.FetchMyAvailability(), Describe(await feature.FetchMyProfile()));
        }
        else if (command == "peers 1")
        {
            foreach (Peer item in await feature.FetchPeers())
            {
                Console.WriteLine("peer: {0} {1}", item.Id, item.Contact.Info.Name);
            }
        }
        else if (command == "monitor 2")
        {
            Console.WriteLine("monitor: " + await feature.MonitorPeer(peer));
            MonitoredPeer monitored = feature.GetMonitoredPeerById(jid);
            // The handlers are attached only when the device returns a monitored peer for this
            // jid.
            monitored?.Info.Changed += (sender, e) => Console.WriteLine("{0}: {1}", jid, monitored.Info[PeerBundleKeys.Availability]);
            monitored?.ProfileChanged += (sender, e) => Console.WriteLine("{0}: profile changed", jid);
        }
        else if (command == "unmonitor 2")
        {
            await feature.UnmonitorPeer(peer);
            Console.WriteLine("unmonitored " + jid);
        }
        else if (command.StartsWith("profile ") && jid != null)
        {
            PeerProfile profile = await feature.FetchPeerProfile(peer);
            Console.WriteLine("{0}: {1}", jid, Describe(profile));
            // The photo is saved only when a file name was given and the fetched profile has a
            // photo.
            if (words.Length == 3 && profile.Photo != null)
            {
                File.WriteAllBytes(words[2], profile.Photo.Buffer);
            }
        }
        else
        {
            Console.WriteLine("usage: status <Availability> [text] | photo <file> | me | peers | monitor <jid> | unmonitor <jid> | profile <jid> [file] | quit");
        }
    }

    private static string Describe(PeerProfile profile)
    {
        // A null profile counts as having no photo.
        return profile?.Photo == null ? "no photo" : "a photo of " + profile.Photo.Buffer.Length + " bytes";
    }
}
