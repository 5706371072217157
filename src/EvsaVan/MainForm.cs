/*
 * Shows the consent window for remote support. The user picks permanent or one-time support and
 * can also allow media access. Authorizing relaunches the program elevated with matching
 * command-line arguments and then closes the window, so the form performs no setup itself. When a
 * permanent configuration file already exists, it also offers a button that relaunches elevated
 * with "--disable".
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace EvsaVan;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Both radio buttons share the same FlowLayoutPanel, which makes them mutually exclusive.
    /// Permanent is checked by default, so Authorize sends "permanent" unless the user changes it.
    /// </summary>
    private readonly RadioButton _temporary = new() { Text = "Solo esta vez", AutoSize = true };
    private readonly RadioButton _permanent = new() { Text = "Mantener soporte habilitado (recomendado)", Checked = true, AutoSize = true };
    /// <summary>
    /// A zero height with a 440 width lets AutoSize wrap the long consent text instead of widening
    /// the window.
    /// </summary>
    private readonly CheckBox _mediaConsent = new()
    {
        Text = "Autorizo cámara, micrófono y grabación solo cuando el técnico los inicie durante una sesión visible.",
        AutoSize = true,
        MaximumSize = new Size(440, 0)
    };

    public MainForm()
    {
        Text = "EvsaVan";
        ClientSize = new Size(520, 590);
        MinimumSize = new Size(420, 520);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(5, 14, 28);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        Padding = new Padding(28);

        // Controls fill rows in the order they are added. Only the first row has a fixed height,
        // 92 pixels, to fit the 78-pixel logo plus margin.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, AutoSize = true };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));

        var logo = new PictureBox { Size = new Size(78, 78), SizeMode = PictureBoxSizeMode.Zoom, Anchor = AnchorStyles.Left };
        // If the embedded image is missing, the logo is left blank rather than failing.
        var imageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvsaVan.Assets.multiservicios-mark-square.png");
        if (imageStream is not null) logo.Image = Image.FromStream(imageStream);
        root.Controls.Add(logo);
        root.Controls.Add(LabelOf("EVSAVAN", 12F, Color.FromArgb(44, 218, 239), FontStyle.Bold));
        root.Controls.Add(LabelOf("Soporte remoto", 28F, Color.White, FontStyle.Bold));
        root.Controls.Add(LabelOf("Permitir soporte técnico remoto en esta computadora.", 13F, Color.White, FontStyle.Regular));
        root.Controls.Add(LabelOf("Al autorizar, Multiservicios Elbevan podrá conectarse para brindar asistencia y realizar las tareas administrativas necesarias. Puedes deshabilitarlo posteriormente.", 10F, Color.FromArgb(160, 176, 199), FontStyle.Regular));
        var choices = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 12, 0, 12)
        };
        choices.Controls.Add(_permanent);
        choices.Controls.Add(_temporary);
        choices.Controls.Add(_mediaConsent);
        root.Controls.Add(choices);

        var allow = ButtonOf("Autorizar soporte");
        allow.Click += Authorize;
        root.Controls.Add(allow);

        var licenses = new LinkLabel
        {
            Text = "Información y licencias de componentes",
            AutoSize = true,
            LinkColor = Color.FromArgb(125, 184, 255),
            ActiveLinkColor = Color.White,
            Margin = new Padding(0, 12, 0, 0)
        };
        // UseShellExecute makes the URL open in the default browser instead of being started as an
        // executable.
        licenses.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo("https://github.com/rustdesk/rustdesk") { UseShellExecute = true });
        root.Controls.Add(licenses);

        // This check runs once when the form is built, so the disable section reflects the state
        // at startup only.
        if (File.Exists(Paths.PermanentConfig))
        {
            root.Controls.Add(LabelOf("Soporte permanente configurado", 10F, Color.FromArgb(55, 216, 133), FontStyle.Bold));
            var disable = ButtonOf("Deshabilitar soporte", true);
            disable.Click += (_, _) =>
            {
                // Close only runs if the relaunch did not throw. On failure the window stays open
                // and shows the message under the form title.
                try { Program.RelaunchElevated("--disable"); Close(); }
                catch (Exception ex) { MessageBox.Show(ex.Message, Text); }
            };
            root.Controls.Add(disable);
        }
        Controls.Add(root);
    }

    private void Authorize(object? sender, EventArgs e)
    {
        // Builds arguments such as "--setup permanent --media-consent". Media consent is passed
        // only when its box is checked.
        var mode = _permanent.Checked ? "permanent" : "temporary";
        try
        {
            Program.RelaunchElevated("--setup " + mode + (_mediaConsent.Checked ? " --media-consent" : ""));
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo obtener la autorización de Windows.\n\n" + ex.Message,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The 450 maximum width with zero height makes AutoSize wrap long label text.
    /// </summary>
    internal static Label LabelOf(string text, float size, Color color, FontStyle style) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", size, style),
        ForeColor = color,
        AutoSize = true,
        MaximumSize = new Size(450, 0),
        Margin = new Padding(0, 5, 0, 5)
    };

    /// <summary>
    /// The secondary style uses a dark fill and a lighter border. The primary style uses the same
    /// blue for fill and border, so the border is not visible.
    /// </summary>
    internal static Button ButtonOf(string text, bool secondary = false) => new()
    {
        Text = text,
        Height = 48,
        Dock = DockStyle.Top,
        FlatStyle = FlatStyle.Flat,
        BackColor = secondary ? Color.FromArgb(20, 36, 59) : Color.FromArgb(20, 111, 238),
        ForeColor = Color.White,
        FlatAppearance = { BorderColor = secondary ? Color.FromArgb(48, 70, 100) : Color.FromArgb(20, 111, 238) },
        Margin = new Padding(0, 8, 0, 0)
    };
}
