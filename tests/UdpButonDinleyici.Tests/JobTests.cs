/*
 * End-to-end tests for the UDP button listener. Most tests open the main form through the Ui
 * helper Run, optionally after changing its settings, and click the start button. They then send
 * datagrams from loopback addresses with Send and check the per-device boxes, the state label and
 * the log. Private members are reached by name through Get and Call, so renaming a field or method
 * in the form breaks these tests. The same SettingsFile and Port are used throughout, and the last
 * test feeds hand-built IPv4 packets straight to PacketParser.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using UdpButonDinleyici;
using Xunit;
using static UdpButonDinleyici.Tests.Ui;

namespace UdpButonDinleyici.Tests;

public class JobTests
{
    [Fact]
    public void Program_starts_and_listens_at_start()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // The written file has no AutoListen key, yet the test waits for the running program to
        // save it as true, so listening at start must not depend on that key being set.
        File.WriteAllText(SettingsFile, $"{{\"Port\":{Port},\"Beep\":false,\"DeviceIps\":[\"127.0.0.1\"]}}");
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UdpButonDinleyici.exe");
        // Standard error is redirected so that, if the program crashes, its message can be shown
        // in the failed assertion.
        using var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardError = true })!;
        // Listening at start saves the settings, which rewrites the file whole and indented.
        for (var i = 0; i < 300 && !p.HasExited && !File.ReadAllText(SettingsFile).Contains("\"AutoListen\": true"); i++) Thread.Sleep(100);
        // The poll above gives up after 300 tries of 100 ms, about 30 seconds; standard error is
        // only read once the process has exited, so the read cannot block on a live program.
        Assert.False(p.HasExited, "the program ended: " + (p.HasExited ? p.StandardError.ReadToEnd() : ""));
        p.Kill();
        p.WaitForExit();
        Assert.Contains("\"AutoListen\": true", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void Normal_listening_shows_each_device_state() => Run(null, async f =>
    {
        // The first click starts listening and the second one stops it, so each test pairs its
        // clicks with the state it expects.
        Click(f);
        Assert.Equal("DİNLENİYOR", State(f));
        await Send(f, "2");
        Assert.Equal("1", Box(f, 0));
        await Send(f, "G\r\n", from: "127.0.0.2");
        Assert.Equal("0", Box(f, 1));
        // Unmatched data leaves the last state in place and only adds a log line.
        await Send(f, "xyz");
        Assert.Equal("1", Box(f, 0));
        Assert.Contains("tanınmayan veri", Log(f).Last());
        // Stopping resets every device box to "-".
        Click(f);
        Assert.Equal(["-", "-"], [Box(f, 0), Box(f, 1)]);
        Assert.Equal("DURDURULDU", State(f));
        Assert.Equal("Dinleme durduruldu.", Log(f).Last());
    });

    [Fact]
    public void Start_refuses_bad_input_and_stops_when_the_last_listener_fails() => Run(null, async f =>
    {
        var ips = Get<TextBox[]>(f, "_txtIps");
        var normal = Get<CheckBox>(f, "_chkNormal");
        // A refused start must show the given message, keep the state stopped and leave the inputs
        // editable.
        void Refused(string message)
        {
            Assert.Contains(message, MessageOf(() => Click(f)));
            Assert.Equal("DURDURULDU", State(f));
            Assert.True(ips[0].Enabled);
        }

        normal.Checked = false;
        Refused("En az bir dinleme yöntemini işaretleyin.");
        normal.Checked = true;
        // The last octet of 300 is out of range, so the address is rejected.
        ips[0].Text = "10.0.0.300";
        Refused("1. cihazın IP adresi geçersiz");
        ips[0].Text = "127.0.0.2";
        Refused("127.0.0.2 adresi hem 1. hem 2. cihaza yazılmış.");
        ips[0].Text = ips[1].Text = "";
        Refused("En az bir cihaz IP'si girin.");
        ips[0].Text = "127.0.0.1";
        // Binding the port exclusively first makes the program's own bind fail.
        using (var taken = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true })
        {
            taken.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
            Refused($"UDP port {Port} açılamadı");
        }

        Click(f);
        Assert.Equal("DİNLENİYOR", State(f));
        Assert.False(ips[0].Enabled);
        // Disposing the only listener stands in for a failed one; the form must notice this by
        // itself and unlock the inputs.
        Get<List<IDisposable>>(f, "_listeners")[0].Dispose();
        await Until(() => State(f) == "DURDURULDU", "listening to stop by itself");
        Assert.True(ips[0].Enabled);
    });

    /// <summary>
    /// Values are split on "|"; "0x41" is the hex form of 'A', and "0xZZ" is not valid hex, so it
    /// is matched as plain text.
    /// </summary>
    [Fact]
    public void Data_is_matched_against_the_on_then_the_off_list() => Run(s => { s.OnValue = "2|0x41"; s.OffValue = "g|0xZZ|A"; }, async f =>
    {
        Click(f);
        // "0XZZ" matches the off entry "0xZZ" ignoring case, so box 0 shows "0".
        await Send(f, "0XZZ");
        Assert.Equal("0", Box(f, 0));
        // "a" also matches the off entry "A", but it gives "1" because the on list, with 0x41, is
        // checked first.
        await Send(f, "a");
        Assert.Equal("1", Box(f, 0));
        await Send(f, "0xzz", from: "127.0.0.2");
        Assert.Equal("0", Box(f, 1));
        // A trailing NUL and CRLF are ignored before matching.
        await Send(f, "2\0\r\n", from: "127.0.0.2");
        Assert.Equal("1", Box(f, 1));
        // A sender outside the device list is only logged, so box 2 stays "-".
        await Send(f, "g", from: "127.0.0.3");
        Assert.Contains("listede olmayan IP", Log(f).Last());
        Assert.Equal(["1", "1", "-"], [Box(f, 0), Box(f, 1), Box(f, 2)]);
    });

    [Fact]
    public void Capture_loop_reads_raw_udp_for_listed_devices() => Run(s => { s.Normal = false; s.Capture = true; }, async f =>
    {
        // No interface here can be opened with ReceiveAll, so start ends in its message but has
        // read the device boxes; the loop is then handed a Linux raw UDP socket (root).
        Assert.Contains("Yakalama", MessageOf(() => Click(f)));
        Assert.Equal("DURDURULDU", State(f));
        using var cts = new CancellationTokenSource();
        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp);
        var devices = new HashSet<IPAddress> { IPAddress.Parse("127.0.0.2") };
        var skip = new HashSet<IPAddress> { IPAddress.Parse("127.0.0.5") };
        // CaptureLoopAsync is invoked directly with the raw socket, the port, the set of device
        // addresses, the set of addresses to skip and the token.
        var loop = (Task)Call(f, "CaptureLoopAsync", sock, Port, devices, skip, cts.Token)!;

        await Send(f, "2", from: "127.0.0.2");
        Assert.Equal("1", Box(f, 1));
        // Capture log lines show the source with its port, then " > " and the destination address.
        Assert.Contains(Log(f), l => l.Contains("127.0.0.2:") && l.Contains(" > 127.0.0.1 "));
        // These three datagrams are meant to be ignored because of the wrong port, a skipped
        // destination and an unlisted source, so Send does not wait for a change.
        await Send(f, "g-other-port", from: "127.0.0.2", port: Port + 1, wait: false);
        await Send(f, "g-skipped", from: "127.0.0.2", to: "127.0.0.5", wait: false);
        await Send(f, "g-unlisted", from: "127.0.0.3", wait: false);
        // Found by its destination, after the source is not listed.
        await Send(f, "g", from: "127.0.0.3", to: "127.0.0.2");
        Assert.Equal("0", Box(f, 1));
        Assert.DoesNotContain(Log(f), l => l.Contains("g-"));
        // The loop is cancelled and its socket closed, and awaiting it makes any exception it
        // threw fail the test.
        cts.Cancel();
        sock.Dispose();
        await loop;
    });

    [Fact]
    public void A_change_alerts_once_and_brings_the_window_back() => Run(s => { s.Beep = true; s.BringToFront = true; }, async f =>
    {
        Click(f);
        // Minimizing first lets the test check that a state change restores the window to Normal.
        await Minimize(f);
        await Send(f, "2");
        await Until(() => f.Visible, "the window to show");
        Assert.Equal(FormWindowState.Normal, f.WindowState);
        // Repeating "2" changes nothing, so no second sound is logged; "g" is a real change and
        // logs the second one.
        await Send(f, "2");
        Assert.Single(Log(f), l => l.StartsWith("[ses] OnStateChanged"));
        await Send(f, "g");
        Assert.Equal(2, Log(f).Count(l => l.StartsWith("[ses] OnStateChanged")));
    });

    [Fact]
    public void Listening_starts_with_the_window_only_when_asked()
    {
        Run(s => s.AutoListen = true, f => { Assert.Equal("DİNLENİYOR", State(f)); return Task.CompletedTask; });
        Run(null, f => { Assert.Equal("DURDURULDU", State(f)); return Task.CompletedTask; });
    }

    [Fact]
    public void Tray_hides_shows_counts_and_quits() => Run(null, async f =>
    {
        var tray = Get<NotifyIcon>(f, "_tray");
        Click(f);
        await Send(f, "2");
        await Send(f, "g", from: "127.0.0.2");
        // The tray tooltip counts the devices whose state is on, out of those with a known state:
        // 1 of 2 here.
        Assert.Equal("UDP Buton: 1/2 açık", tray.Text);
        await Minimize(f);
        // Item 0 shows the window again and item 1 quits, which disposes the form.
        tray.ContextMenuStrip.Items[0].PerformClick();
        await Until(() => f.Visible, "the window to show");
        tray.ContextMenuStrip.Items[1].PerformClick();
        Assert.True(f.IsDisposed);
    });

    [Fact]
    public void Settings_round_trip_through_the_form_and_fall_back_to_defaults()
    {
        Run(null, f =>
        {
            Get<NumericUpDown>(f, "_numPort").Value = 4567;
            Get<TextBox>(f, "_txtOn").Text = " on ";
            Get<TextBox[]>(f, "_txtIps")[2].Text = "127.0.0.9";
            Get<CheckBox>(f, "_chkFront").Checked = true;
            return Task.CompletedTask;
        });
        // The settings are saved when Run closes the form, and Load trims " on " to "on".
        Assert.Contains("\"Port\": 4567", File.ReadAllText(SettingsFile));
        var saved = Settings.Load();
        Assert.Equal(("on", "127.0.0.9", true), (saved.OnValue, saved.DeviceIps[2], saved.BringToFront));

        // Both broken JSON and a literal null load as defaults, with 3000 as the default port.
        File.WriteAllText(SettingsFile, "{ broken");
        Assert.Equal(new Settings().DeviceIps, Settings.Load().DeviceIps);
        File.WriteAllText(SettingsFile, "null");
        Assert.Equal(3000, Settings.Load().Port);

        // A saved port of 0 shows as 1 in the port box.
        Run(s => s.Port = 0, f => { Assert.Equal(1, Get<NumericUpDown>(f, "_numPort").Value); return Task.CompletedTask; });
    }

    [Fact]
    public void Parser_reads_ipv4_udp_and_rejects_the_rest()
    {
        // This builds a 20-byte IPv4 header, an 8-byte UDP header and the two payload bytes "2g".
        // The parameters set the protocol, the header length in 32-bit words, the flags and
        // fragment field, the UDP length and the size the buffer is cut to.
        static byte[] Packet(int proto = 17, int ihlWords = 5, int fragment = 0, int udpLen = 10, int size = 30)
        {
            var p = new byte[30];
            p[0] = (byte)(0x40 | ihlWords);
            p[2] = (byte)(size >> 8); p[3] = (byte)size;
            p[6] = (byte)(fragment >> 8); p[7] = (byte)fragment;
            p[9] = (byte)proto;
            byte[] addrs = [127, 0, 0, 2, 127, 0, 0, 1];
            addrs.CopyTo(p, 12);
            // The ports are big-endian: 0x9A1D is 39453 and 0x0BB8 is 3000.
            p[20] = 0x9A; p[21] = 0x1D; p[22] = 0x0B; p[23] = 0xB8; p[24] = (byte)(udpLen >> 8); p[25] = (byte)udpLen;
            p[28] = (byte)'2'; p[29] = (byte)'g';
            return p.Take(size).ToArray();
        }

        Assert.True(PacketParser.TryParseUdp(Packet(), out var src, out var dst, out var srcPort, out var dstPort, out var payload));
        Assert.Equal(("127.0.0.2", "127.0.0.1", 39453, 3000), (src.ToString(), dst.ToString(), srcPort, dstPort));
        Assert.Equal("2g"u8.ToArray(), payload);
        // A UDP length of 500 is larger than the data present, so the payload is cut to the 2
        // bytes that are actually there.
        Assert.True(PacketParser.TryParseUdp(Packet(udpLen: 500), out _, out _, out _, out _, out payload));
        Assert.Equal(2, payload.Length);
        // Only the fragment offset bits reject a packet; the "don't fragment" flag does not.
        Assert.True(PacketParser.TryParseUdp(Packet(fragment: 0x4000), out _, out _, out _, out _, out _));
        // The rejected cases are TCP (6), a nonzero fragment offset of 1, a header of 4 words (16
        // bytes, below the 20-byte minimum) and a 27-byte buffer that cuts off the 8-byte UDP
        // header.
        foreach (var bad in new[] { Packet(proto: 6), Packet(fragment: 0x2001), Packet(ihlWords: 4), Packet(size: 27) })
            Assert.False(PacketParser.TryParseUdp(bad, out _, out _, out _, out _, out _));
    }
}
