/*
 * Monitors UDP button packets from up to 16 configured IPv4 devices and shows each device's last
 * on/off state in a grid, the tray tooltip and an optional sound or window alert. StartListening
 * checks the UI, saves the settings and then opens a normal bound UDP socket, raw capture sockets
 * on each usable network card, or both. Each socket gets its own async receive loop. Every loop
 * feeds HandlePacket, which matches the payload against the on/off value lists, maps the packet to
 * a slot through _slotByIp and passes it to ApplyState. StopListening cancels the shared token and
 * disposes every socket in _listeners, and OnListenerFailed stops everything once the last socket
 * dies on its own.
 */
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Linq;

namespace UdpButonDinleyici;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Loaded once in the constructor. StartNormal and StartCapture read the port from it, so
    /// SaveSettingsFromUi must have copied the UI values into it before they run.
    /// </summary>
    private readonly Settings _settings;
    private readonly ToolTip _tip = new();

    private readonly NumericUpDown _numPort = new() { Minimum = 1, Maximum = 65535, Width = 70 };
    private readonly TextBox _txtOn = new() { Width = 90 };
    private readonly TextBox _txtOff = new() { Width = 90 };
    private readonly Button _btnStart = new() { AutoSize = true, Text = "Dinlemeyi Başlat", Margin = new Padding(14, 0, 0, 0) };
    private readonly CheckBox _chkNormal = new()
    {
        AutoSize = true,
        Text = "Broadcast / bu PC'ye gelen paketleri dinle",
        Margin = new Padding(10, 4, 4, 0),
    };
    private readonly CheckBox _chkCapture = new()
    {
        AutoSize = true,
        Text = "Ağ kartından yakala (başka cihazlara giden paketler, yönetici gerekir)",
        Margin = new Padding(10, 4, 4, 0),
    };
    private readonly CheckBox _chkAuto = new() { AutoSize = true, Text = "Program açılınca dinlemeye başla" };
    private readonly CheckBox _chkBeep = new() { AutoSize = true, Text = "Durum değişince sesli uyar" };
    private readonly CheckBox _chkFront = new() { AutoSize = true, Text = "Durum değişince pencereyi öne getir" };
    private readonly Label _lblState = new()
    {
        Dock = DockStyle.Fill,
        Margin = new Padding(8, 4, 8, 4),
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.White,
        BackColor = Color.SlateGray,
        Font = new Font("Segoe UI", 12, FontStyle.Bold),
        Text = "DURDURULDU",
    };
    private readonly Label _lblInfo = new() { AutoSize = true, Margin = new Padding(10, 2, 10, 6), Text = "Henüz veri alınmadı." };
    private readonly ListBox _log = new() { Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), HorizontalScrollbar = true, IntegralHeight = false };

    /// <summary>
    /// Sizes the IP box array, the state button array and _states together, and the 4-column grid
    /// assumes it is a multiple of 4.
    /// </summary>
    private const int DeviceCount = 16;
    private readonly TextBox[] _txtIps = new TextBox[DeviceCount];
    private readonly DurumButonu[] _btnStates = new DurumButonu[DeviceCount];

    private readonly NotifyIcon _tray;

    /// <summary>
    /// Every socket currently open for listening. OnListenerFailed removes one that died by itself,
    /// and StopListening disposes and clears them all.
    /// </summary>
    private readonly List<IDisposable> _listeners = [];
    /// <summary>
    /// Non-null exactly while listening. Its token is shared by every receive loop started in one
    /// StartListening call.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Last state per slot: null means no recognized value has arrived since the last ResetButtons,
    /// true is on and false is off.
    /// </summary>
    private readonly bool?[] _states = new bool?[DeviceCount];
    /// <summary>
    /// Maps each configured device IP to its zero-based slot. It is replaced as a whole only when
    /// TryReadDeviceIps succeeds.
    /// </summary>
    private Dictionary<IPAddress, int> _slotByIp = [];
    /// <summary>
    /// Set while ShowFromTray restores the window, so the Resize handler does not hide it again.
    /// </summary>
    private bool _restoring;

    /// <summary>
    /// Listening is defined only by whether a token source exists, so clearing _cts alone makes the
    /// loops treat their exit as a requested stop.
    /// </summary>
    private bool IsListening => _cts is not null;

    public MainForm()
    {
        _settings = Settings.Load();
        // The saved port is clamped because assigning a value outside Minimum and Maximum to a
        // NumericUpDown throws.
        _numPort.Value = Math.Clamp(_settings.Port, 1, 65535);
        _txtOn.Text = _settings.OnValue;
        _txtOff.Text = _settings.OffValue;
        _chkNormal.Checked = _settings.Normal;
        _chkCapture.Checked = _settings.Capture;

        // A missing or short saved array leaves the remaining boxes empty. For example, with 3
        // saved IPs, boxes 4 to 16 start blank.
        var ips = _settings.DeviceIps ?? [];
        for (var i = 0; i < DeviceCount; i++)
        {
            _txtIps[i] = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(6, 6, 6, 0), Text = i < ips.Length ? ips[i] ?? "" : "" };
            _btnStates[i] = new DurumButonu();
            _tip.SetToolTip(_btnStates[i], $"{i + 1}. cihaz — henüz veri yok");
        }
        _chkAuto.Checked = _settings.AutoListen;
        _chkBeep.Checked = _settings.Beep;
        _chkFront.Checked = _settings.BringToFront;

        Text = "UDP Buton Dinleyici";
        ClientSize = new Size(720, 760);
        MinimumSize = new Size(660, 680);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);

        _tip.SetToolTip(_txtOn, "Metin olarak yazın (ör. 2) ya da bayt olarak 0x ile (ör. 0x02).\nBirden fazla değer için | kullanın (ör. 2|0x02).");
        _tip.SetToolTip(_txtOff, "Metin olarak yazın (ör. 2) ya da bayt olarak 0x ile (ör. 0x02).\nBirden fazla değer için | kullanın (ör. 2|0x02).");
        _tip.SetToolTip(_chkNormal, "Bu bilgisayara gelen UDP paketlerini ve 255.255.255.255 broadcast'i alır. Yönetici gerekmez.");
        _tip.SetToolTip(_chkCapture, "Ağ kartını dinler; paket başka bir cihaza gidiyor olsa da bilgisayarın ağ kartına ulaşıyorsa yakalar.\nYönetici olarak çalıştırmak gerekir.");
        foreach (var t in _txtIps)
            _tip.SetToolTip(t, "Bu butona bağlı cihazın IP'si. Sadece listedeki IP'lerden gelen veri işlenir.\nBoş bırakılan kutu kullanılmaz.");

        var row1 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(6, 8, 6, 0) };
        row1.Controls.AddRange([MakeLabel("UDP port:"), _numPort, MakeLabel("Buton 1 → veri:"), _txtOn, MakeLabel("Buton 0 → veri:"), _txtOff, _btnStart]);

        var row2 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(6, 4, 6, 0) };
        row2.Controls.AddRange([_chkNormal, _chkCapture]);

        var row3 = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(6, 4, 6, 0) };
        row3.Controls.AddRange([_chkAuto, _chkBeep, _chkFront]);

        // Each device takes two grid rows, an auto-sized IP box above a percent-sized state
        // button. Slot 5 (index 5) lands in column 1, rows 2 and 3.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 8, Margin = new Padding(8, 4, 8, 4) };
        for (var c = 0; c < 4; c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        for (var r = 0; r < 4; r++)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        }
        for (var i = 0; i < DeviceCount; i++)
        {
            grid.Controls.Add(_txtIps[i], i % 4, (i / 4) * 2);
            grid.Controls.Add(_btnStates[i], i % 4, (i / 4) * 2 + 1);
        }

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // ayarlar
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // her iki dinleme
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // otomatik
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));  // birleşik durum
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));  // 16 cihaz butonu
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));  // son veri bilgisi
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // log
        root.Controls.Add(row1, 0, 0);
        root.Controls.Add(row2, 0, 1);
        root.Controls.Add(row3, 0, 2);
        root.Controls.Add(_lblState, 0, 3);
        root.Controls.Add(grid, 0, 4);
        root.Controls.Add(_lblInfo, 0, 5);
        root.Controls.Add(_log, 0, 6);
        Controls.Add(root);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Göster", null, (_, _) => ShowFromTray());
        menu.Items.Add("Çıkış", null, (_, _) => Close());
        _tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "UDP Buton Dinleyici",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        // The single button toggles between starting and stopping, based on IsListening.
        _btnStart.Click += (_, _) => { if (!IsListening) StartListening(); else StopListening(); };
        Shown += (_, _) => { if (_chkAuto.Checked) StartListening(); };
        // Minimizing hides the form so it lives only in the tray, except while ShowFromTray is
        // itself restoring it.
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized && !_restoring) Hide(); };
    }

    private static Label MakeLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(10, 6, 2, 0),
    };

    /// <summary>
    /// The order matters. Device IPs are validated before anything is saved, and settings are saved
    /// before the listeners start because the listeners read the port from _settings. Normal
    /// listening starts first so capture knows whether it must skip packets that the normal socket
    /// already receives.
    /// </summary>
    private void StartListening()
    {
        if (IsListening) return;

        if (!_chkNormal.Checked && !_chkCapture.Checked)
        {
            MessageBox.Show("En az bir dinleme yöntemini işaretleyin.", "UDP Buton Dinleyici",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // On failure TryReadDeviceIps has already shown a message and focused the bad box, and
        // _slotByIp keeps its previous contents.
        if (!TryReadDeviceIps()) return;

        SaveSettingsFromUi();
        var cts = new CancellationTokenSource();

        // Short-circuiting means an unchecked method is never started. Its result stays false, so
        // capture only skips duplicates when the normal socket really opened.
        var normalOk = _chkNormal.Checked && StartNormal(cts.Token);
        var captureOk = _chkCapture.Checked && StartCapture(cts.Token, normalOk);
        // Listening counts as started if at least one method opened. If neither did, the unused
        // token source is disposed and _cts stays null.
        if (!normalOk && !captureOk)
        {
            cts.Dispose();
            return;
        }

        _cts = cts;
        ResetButtons();
        _btnStart.Text = "Dinlemeyi Durdur";
        SetConfigEnabled(false);
        SetStateLabel("DİNLENİYOR", Color.SteelBlue);
    }

    /// <summary>
    /// Clearing _cts before disposing the sockets lets each loop's final check see a cancelled
    /// token, so the loop does not call OnListenerFailed for a socket that is being closed on
    /// purpose.
    /// </summary>
    private void StopListening()
    {
        if (!IsListening) return;
        _cts!.Cancel();
        _cts = null;
        // Disposing a socket ends its pending receive with an exception that the loops treat as a
        // normal exit.
        foreach (var l in _listeners) l.Dispose();
        _listeners.Clear();

        _btnStart.Text = "Dinlemeyi Başlat";
        SetConfigEnabled(true);
        ResetButtons();
        SetStateLabel("DURDURULDU", Color.SlateGray);
        Log("Dinleme durduruldu.");
    }

    /// <summary>
    /// Port, values, methods and IPs are locked while listening because the running loops rely on
    /// them. HandlePacket rereads the value boxes on every packet.
    /// </summary>
    private void SetConfigEnabled(bool enabled)
    {
        _numPort.Enabled = _txtOn.Enabled = _txtOff.Enabled =
            _chkNormal.Enabled = _chkCapture.Enabled = enabled;
        foreach (var t in _txtIps) t.Enabled = enabled;
    }

    /// <summary>
    /// Called by a loop that ended without cancellation. Remove returns false if StopListening
    /// already cleared the list, so a socket is never disposed twice, and listening stops only when
    /// no socket is left.
    /// </summary>
    private void OnListenerFailed(IDisposable listener)
    {
        if (_listeners.Remove(listener))
        {
            listener.Dispose();
            if (_listeners.Count == 0) StopListening();
        }
    }

    /// <summary>
    /// Bilgisayara gelen UDP'yi dinler (yönetici gerektirmez). Broadcast'i de alır.
    /// </summary>
    private bool StartNormal(CancellationToken ct)
    {
        UdpClient? udp = null;
        try
        {
            // ReuseAddress and non-exclusive use let this socket bind the port even if another
            // socket on the machine already uses it. Binding to Any on IPv4 also receives
            // broadcasts sent to that port.
            udp = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = false };
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, _settings.Port));
        }
        catch (Exception ex)
        {
            udp?.Dispose();
            Log($"Port {_settings.Port} dinlenemedi: {ex.Message}");
            MessageBox.Show($"UDP port {_settings.Port} açılamadı:\n{ex.Message}", "Hata",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // The loop is started without awaiting, and it resumes on the UI context, so packet
        // handling runs on the UI thread.
        _listeners.Add(udp);
        Log($"Normal dinleme: UDP {_settings.Port} (bu PC'ye gelen paketler ve broadcast).");
        _ = ReceiveLoopAsync(udp, ct);
        return true;
    }

    /// <summary>
    /// Ağ kartındaki tüm UDP trafiğini yakalar (Wireshark benzeri davranış).
    /// Yönetici izni ve ağ kartı promisc moduna alınabilir olmalı.
    /// </summary>
    private bool StartCapture(CancellationToken ct, bool normalActive)
    {
        // The device set is copied, so the capture loops keep the filter that was valid at start.
        // Only access-denied errors count toward the administrator hint in the final message.
        var devices = new HashSet<IPAddress>(_slotByIp.Keys);
        var port = _settings.Port;
        var adminNeeded = false;
        var opened = 0;

        // Only interfaces that are up and are neither loopback nor tunnel are used, both for the
        // skip list and for opening capture sockets.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                         && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .ToList();

        // Bu PC'nin kendi adresleri ve broadcast adresleri
        // (normal dinleme bunlara gelenleri zaten alıyor, ikisi de açıksa 2 kez işlenirdi)
        var skip = new HashSet<IPAddress> { IPAddress.Broadcast };
        // The skip set collects every IPv4 address of this machine plus each subnet broadcast,
        // together with 255.255.255.255.
        foreach (var ni in interfaces)
            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                skip.Add(addr.Address);
                if (addr.IPv4Mask is not null)
                {
                    var a = addr.Address.GetAddressBytes();
                    var m = addr.IPv4Mask.GetAddressBytes();
                    var broadcast = new byte[4];
                    for (var i = 0; i < 4; i++) broadcast[i] = (byte)(a[i] | ~m[i]);
                    skip.Add(new IPAddress(broadcast));
                }
            }

        // Only the first IPv4 unicast address of each interface is used to bind its raw socket.
        foreach (var ni in interfaces)
        {
            var unicast = ni.GetIPProperties().UnicastAddresses
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (unicast is null) continue;

            // 169.254.x.x: otomatik atanan yerel (link-local) adres — atla
            var bytes = unicast.GetAddressBytes();
            if (bytes is { Length: >= 2 } && bytes[0] == 169 && bytes[1] == 254) continue;

            Socket? sock = null;
            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                // A raw IP socket must be bound to a concrete local address before the ReceiveAll
                // control code can be applied to it.
                sock.Bind(new IPEndPoint(unicast, 0));
                // promisc: diğer cihaza giden paketleri de ağ kartından geçirir
                sock.IOControl(IOControlCode.ReceiveAll, [1, 0, 0, 0], new byte[4]);
            }
            catch (SocketException ex)
            {
                sock?.Dispose();
                // Any other socket error on one interface is only logged, and the loop moves on to
                // the next interface.
                if (ex.SocketErrorCode == SocketError.AccessDenied) adminNeeded = true;
                Log($"{ni.Name} ({unicast}) yakalanamadı: {ex.Message}");
                continue;
            }

            _listeners.Add(sock);
            opened++;
            Log($"Yakalama açık: {ni.Name} ({unicast})");
            // The skip set is passed only when the normal socket is also open. Otherwise capture
            // must handle traffic to this PC and to broadcast itself.
            _ = CaptureLoopAsync(sock, port, devices, normalActive ? skip : null, ct);
        }

        // Capture fails only when no interface could be opened. Sockets already opened stay in
        // _listeners.
        if (opened == 0)
        {
            var msg = adminNeeded
                ? "Ağ kartı yakalama için yönetici izni gerekiyor.\nProgramı sağ tıklayıp \"Yönetici olarak çalıştır\" ile açın."
                : "Yakalama için uygun bir ağ kartı açılamadı. Ayrıntı için listeye bakın.";
            Log(msg.Replace("\n", " "));
            MessageBox.Show(msg, "Yakalama başlatılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        Log($"Yakalama: UDP port {port}" + (devices.Count > 0 ? $", cihazlar: {string.Join(", ", devices)}" : ", tüm cihazlar") + " izleniyor.");
        return true;
    }

    /// <summary>
    /// Reads raw IPv4 datagrams and keeps only UDP packets where either port equals the listening
    /// port. It also filters by device address and drops skipped destinations, then hands the
    /// packet on with its destination so FindSlot can match by either end.
    /// </summary>
    private async Task CaptureLoopAsync(Socket sock, int port, HashSet<IPAddress> devices, HashSet<IPAddress>? skipDestinations, CancellationToken ct)
    {
        // 65536 bytes holds the largest possible IPv4 datagram, so a single receive never
        // truncates a packet.
        var buffer = new byte[65536];
        while (!ct.IsCancellationRequested)
        {
            int n;
            try
            {
                n = await sock.ReceiveAsync(new ArraySegment<byte>(buffer), SocketFlags.None);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                Log("Yakalama hatası: " + ex.Message);
                break;
            }

            // Anything the parser cannot read as UDP, including non-UDP protocols, is silently
            // dropped.
            if (!PacketParser.TryParseUdp(buffer.AsSpan(0, n), out var src, out var dst, out var srcPort, out var dstPort, out var payload))
                continue;
            // The port can match on either side, so replies sent from the device's port are kept
            // as well as packets sent to it.
            if (srcPort != port && dstPort != port) continue;
            // An empty device set disables address filtering. Otherwise the packet's source or
            // destination must be a configured device.
            if (devices.Count > 0 && !devices.Contains(src) && !devices.Contains(dst)) continue;
            // Bu PC'ye ya da broadcast'e gidenler normal dinlemede zaten alınıyor.
            if (skipDestinations is not null && skipDestinations.Contains(dst)) continue;

            HandlePacket(new IPEndPoint(src, srcPort), payload, dst);
        }

        // Reaching here without cancellation means the socket failed by itself.
        if (!ct.IsCancellationRequested) OnListenerFailed(sock);
    }

    // ---------------- ortak ----------------

    private void HandlePacket(IPEndPoint from, byte[] data, IPAddress? dst)
    {
        // Both the payload and the configured values are lowercased, and only the payload loses
        // its trailing padding, so "ON\r\n" compares equal to a configured "on".
        var received = Normalize(data);
        // The on list is checked first, so a value listed in both boxes always counts as on. A
        // value in neither box gives null, which is logged but changes no state.
        var matched = ParseValues(_txtOn.Text).Any(v => v.SequenceEqual(received)) ? true
                     : ParseValues(_txtOff.Text).Any(v => v.SequenceEqual(received)) ? false
                     : (bool?)null;

        // A slot of -1 means neither address is a configured device. The packet is still logged,
        // but no state is applied.
        var slot = FindSlot(from.Address, dst, out var device);
        var meaning = slot < 0 ? "→ listede olmayan IP, yok sayıldı"
                                : matched switch
                                {
                                    true => $"→ BUTON {slot + 1} = 1",
                                    false => $"→ BUTON {slot + 1} = 0",
                                    null => $"→ BUTON {slot + 1}: tanınmayan veri",
                                };
        var to = dst is null ? "" : $" > {dst}";
        Log($"{DateTime.Now:HH:mm:ss.fff}  {from.Address}:{from.Port}{to}  \"{ToPrintable(data)}\"  [{BitConverter.ToString(data)}]  {meaning}");

        // State changes only when both a slot and a recognized value exist.
        if (slot >= 0 && matched is { } m)
            ApplyState(slot, device, m);
    }

    /// <summary>
    /// The source address wins over the destination. A packet from an unlisted sender to a listed
    /// device is attributed to that device's slot, and device reports which address matched.
    /// </summary>
    private int FindSlot(IPAddress src, IPAddress? dst, out IPAddress device)
    {
        if (_slotByIp.TryGetValue(src, out var slot)) { device = src; return slot; }
        if (dst is not null && _slotByIp.TryGetValue(dst, out slot)) { device = dst; return slot; }
        device = src;
        return -1;
    }

    /// <summary>
    /// The button, tooltip, info label and tray text refresh on every recognized packet. Alerts
    /// fire only when the state differs from the stored one, and that includes the first value
    /// after a reset, because null differs from both true and false.
    /// </summary>
    private void ApplyState(int slot, IPAddress device, bool on)
    {
        var changed = _states[slot] != on;
        _states[slot] = on;
        var stamp = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

        _btnStates[slot].SetDurum(on);
        _tip.SetToolTip(_btnStates[slot], $"{slot + 1}. cihaz ({device}) — son veri: {stamp}");
        _lblInfo.Text = $"Son veri: {stamp}   |   Buton: {slot + 1}   |   Cihaz: {device}";
        UpdateTrayText();

        if (changed) OnStateChanged(slot, device, on);
    }

    /// <summary>
    /// Returns every slot to the no-data state, so after a start or stop the next recognized packet
    /// for each device counts as a change.
    /// </summary>
    private void ResetButtons()
    {
        Array.Clear(_states, 0, _states.Length);
        for (var i = 0; i < DeviceCount; i++)
        {
            _btnStates[i].SetDurum(null);
            _tip.SetToolTip(_btnStates[i], $"{i + 1}. cihaz — henüz veri yok");
        }
        _lblInfo.Text = "Henüz veri alınmadı.";
        UpdateTrayText();
    }

    /// <summary>
    /// The count covers slots that are currently on, out of the number of configured devices rather
    /// than DeviceCount, for example "3/5".
    /// </summary>
    private void UpdateTrayText()
    {
        var onCount = _states.Count(s => s == true);
        _tray.Text = IsListening
            ? $"UDP Buton: {onCount}/{_slotByIp.Count} açık"
            : "UDP Buton Dinleyici";
    }

    /// <summary>
    /// Builds a new IP-to-slot map from the non-empty boxes and stops at the first invalid or
    /// duplicate entry. It commits the map only if at least one device is configured.
    /// </summary>
    private bool TryReadDeviceIps()
    {
        Dictionary<IPAddress, int> map = new();
        for (var i = 0; i < DeviceCount; i++)
        {
            var text = _txtIps[i].Text.Trim();
            if (text.Length == 0) continue;
            // Only IPv4 is accepted because capture parsing and the raw sockets are IPv4-only.
            if (!IPAddress.TryParse(text, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                MessageBox.Show($"{i + 1}. cihazın IP adresi geçersiz: \"{text}\"\n(IPv4 olmalı, ör. 10.220.125.145)", "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtIps[i].Focus();
                return false;
            }
            // On a duplicate the message names both one-based slots, for example "both device 2
            // and device 7".
            if (!map.TryAdd(ip, i))
            {
                MessageBox.Show($"{ip} adresi hem {map[ip] + 1}. hem {i + 1}. cihaza yazılmış.", "Hata",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtIps[i].Focus();
                return false;
            }
            // Writes back the parsed form, so the box shows what IPAddress actually understood.
            _txtIps[i].Text = ip.ToString();
        }
        if (map.Count == 0)
        {
            MessageBox.Show("En az bir cihaz IP'si girin.", "UDP Buton Dinleyici",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        _slotByIp = map;
        return true;
    }

    /// <summary>
    /// Runs only on a real state change. The log line records whether the beep box was checked at
    /// that moment.
    /// </summary>
    private void OnStateChanged(int slot, IPAddress source, bool on)
    {
        Log($"[ses] OnStateChanged çağrıldı: buton={slot + 1}, kaynak={source}, on={on}, sesli uyarı kutusu={_chkBeep.Checked}");

        if (_chkBeep.Checked) PlayAlert(on);

        if (_chkFront.Checked)
        {
            ShowFromTray();
            // Setting TopMost on and then off raises the window above the others once without
            // keeping it pinned.
            TopMost = true;
            TopMost = false;
        }
    }

    /// <summary>Uyarı sesini bellekte WAV olarak üretip arka planda çalar; ayrı ses dosyası gerekmez.</summary>
    private static void PlayAlert(bool on)
    {
        (int Hz, int Ms)[] tones = on ? [(1000, 150), (1400, 250)] : [(600, 300)];
        // 13230 samples is 0.3 s at 44100 Hz. The leading silence lets the audio device wake
        // before the tone.
        var gap = 13230;  // 300 ms sessizlik
        // Total is in samples. For the on alert that is 13230 + 6615 + 11025 = 30870 samples,
        // which is 61740 data bytes at 16 bits.
        var total = gap + tones.Sum(t => 44100 * t.Ms / 1000);
        byte[] wav;

        using (var ms = new MemoryStream())
        {
            using (var w = new BinaryWriter(ms, Encoding.ASCII, true))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size is the 36 header bytes after this field plus the sample data
                // bytes.
                w.Write(36 + total * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);      // PCM
                w.Write((short)1);      // mono
                w.Write(44100);
                // The byte rate is 44100 samples per second times 2 bytes per mono 16-bit sample,
                // followed by a block align of 2.
                w.Write(44100 * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(total * 2);

                for (var i = 0; i < gap; i++) w.Write((short)0);
                foreach (var (hz, toneMs) in tones)
                {
                    var count = 44100 * toneMs / 1000;
                    for (var i = 0; i < count; i++)
                    {
                        // The envelope ramps linearly over the first and last 441 samples of each
                        // tone. Amplitude 0.6 of full scale leaves headroom.
                        var fade = Math.Min(1.0, Math.Min(i, count - i) / 441.0);  // 10 ms yumuşak giriş/çıkış, çıtırtı olmasın
                        w.Write((short)(Math.Sin(2 * Math.PI * hz * i / 44100.0) * 0.6 * short.MaxValue * fade));
                    }
                }
            }

            wav = ms.ToArray();
            // PlaySync blocks only the pool thread, so the UI thread does not wait. Any playback
            // error is swallowed, so a failing alert never affects listening.
            Task.Run(() =>
            {
                try
                {
                    using var stream = new MemoryStream(wav);
                    using var player = new SoundPlayer(stream);
                    player.PlaySync();
                }
                catch { }
            });
        }
    }

    private void SetStateLabel(string text, Color color)
    {
        _lblState.Text = text;
        _lblState.BackColor = color;
    }

    /// <summary>
    /// The log keeps at most 500 lines by dropping the oldest, and it always scrolls to the newest.
    /// </summary>
    private void Log(string line)
    {
        _log.Items.Add(line);
        if (_log.Items.Count > 500) _log.Items.RemoveAt(0);
        _log.TopIndex = _log.Items.Count - 1;
    }

    /// <summary>
    /// Used by the tray menu, by a tray double-click and by the bring-to-front alert.
    /// </summary>
    private void ShowFromTray()
    {
        // Mono raises Resize, still minimized, while it shows a hidden window; that one must not
        // hide it again.
        _restoring = true;
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        _restoring = false;
        Activate();
    }

    /// <summary>
    /// Every UI value is written back, including the raw text of all 16 IP boxes, even empty ones.
    /// This keeps slot positions intact on the next load.
    /// </summary>
    private void SaveSettingsFromUi()
    {
        _settings.Port = (int)_numPort.Value;
        _settings.OnValue = _txtOn.Text.Trim();
        _settings.OffValue = _txtOff.Text.Trim();
        _settings.Normal = _chkNormal.Checked;
        _settings.Capture = _chkCapture.Checked;
        _settings.DeviceIps = _txtIps.Select(t => t.Text.Trim()).ToArray();
        _settings.AutoListen = _chkAuto.Checked;
        _settings.Beep = _chkBeep.Checked;
        _settings.BringToFront = _chkFront.Checked;
        _settings.Save();
    }

    /// <summary>"2|0x02" gibi metin: | ile ayrılmış birden çok değer; her biri metin (küçük harfe çevrilir) ya da bayt</summary>
    private static List<byte[]> ParseValues(string text)
    {
        // An empty box, or one holding only separators, yields an empty list, which matches no
        // payload.
        var values = new List<byte[]>();
        foreach (var part in text.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = part.Trim();
            if (p.Length == 0) continue;
            // A 0x value that is not valid hex falls back to literal text. For example, "0x2" has
            // an odd digit count, so it matches the four ASCII characters "0x2".
            if (p.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // Hex bytes are lowercased too, so 0x41 is stored as 0x61 and matches a received
                // "A" or "a" alike.
                try { values.Add(Lower(Convert.FromHexString(p[2..]))); continue; }
                catch (FormatException) { /* metin say */ }
            }
            values.Add(Lower(Encoding.ASCII.GetBytes(p)));
        }
        return values;
    }

    /// <summary>Gelen verideki sonda kalan kontrol karakterlerini (CR, LF, 0x00 …) ve büyük harfi temizler</summary>
    private static byte[] Normalize(byte[] data)
    {
        // Only trailing bytes 0, 13, 10 and 32 are stripped, so leading or inner spaces still take
        // part in the comparison.
        var end = data.Length;
        while (end > 0 && data[end - 1] is 0 or 13 or 10 or 32) end--;
        return Lower(data.AsSpan(0, end).ToArray());
    }

    /// <summary>
    /// Only ASCII A to Z are shifted by 32. Every other byte, including non-ASCII bytes, is copied
    /// unchanged into a new array.
    /// </summary>
    private static byte[] Lower(byte[] data)
    {
        var result = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
            result[i] = data[i] is >= 65 and <= 90 ? (byte)(data[i] + 32) : data[i];
        return result;
    }

    /// <summary>
    /// Bytes outside printable ASCII 32 to 126 are shown as dots. The exact bytes still appear in
    /// the hex dump beside it in the log.
    /// </summary>
    private static string ToPrintable(byte[] data)
    {
        var sb = new StringBuilder(data.Length);
        foreach (var b in data) sb.Append(b is >= 32 and < 127 ? (char)b : '.');
        return sb.ToString();
    }

    /// <summary>
    /// Settings are saved even when not listening, so option changes made without starting are
    /// kept. The tray icon is hidden before disposal so it leaves the notification area at once.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        SaveSettingsFromUi();
        StopListening();
        _tray.Visible = false;
        _tray.Dispose();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Receives datagrams on the bound socket until cancellation or an error. A failure while
    /// handling one packet is logged and does not end the loop.
    /// </summary>
    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                // Passing the token lets StopListening end a pending receive through
                // OperationCanceledException, as well as through disposal.
                result = await udp.ReceiveAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                Log("Dinleme hatası: " + ex.Message);
                break;
            }

            // Destination is null here because the bound socket does not report it, so FindSlot
            // can only match by source.
            try
            {
                HandlePacket(result.RemoteEndPoint, result.Buffer, null);
            }
            catch (Exception ex)
            {
                Log("Paket işlenemedi: " + ex.Message);
            }
        }

        // Reaching here without cancellation means the socket failed by itself.
        if (!ct.IsCancellationRequested) OnListenerFailed(udp);
    }
}
