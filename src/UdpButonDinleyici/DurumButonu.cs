using System.Drawing;
using System.Windows.Forms;

namespace UdpButonDinleyici;

/// <summary>
/// Büyük, üzeri boş bir durum kutusu: 1/yeşil = açık, 0/kırmızı = kapalı, -/gri = bilinmiyor.
/// Dock=Fill ile bulunduğu hücreyi doldurur.
/// </summary>
internal sealed class DurumButonu : Button
{
    public DurumButonu()
    {
        // Keeps the box from taking focus when clicked.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 18f, FontStyle.Bold);
        Dock = DockStyle.Fill;
        Margin = new Padding(6, 2, 6, 8);
        // Starts in the unknown state: gray with "-".
        SetDurum(null);
    }

    public void SetDurum(bool? on)
    {
        Color c = on == null ? Color.SlateGray : (on.Value ? Color.SeaGreen : Color.Firebrick);
        Text = on == null ? "-" : (on.Value ? "1" : "0");
        // Hover and press colors match the back color, so the box keeps its shade under the mouse.
        FlatAppearance.MouseOverBackColor = FlatAppearance.MouseDownBackColor = BackColor = c;
    }
}
