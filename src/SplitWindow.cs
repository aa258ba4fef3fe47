using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DomainVpn
{
    // ===== Routing rules dialog =============================================

    sealed class SplitWindow : Form
    {
        /// <summary>
        /// Null until Save succeeds; it always holds validated settings.
        /// </summary>
        public SplitSettings Result { get; private set; }
        readonly Palette colors;
        readonly RadioButton[] modes = new RadioButton[3];
        readonly SoftField site = new SoftField("Сайт", "example.org или ссылка");
        readonly ListBox sites = new ListBox(), apps = new ListBox();
        readonly Label message;

        /// <summary>
        /// When active is true the VPN is connected and the dialog is read-only: only Cancel/Close
        /// is enabled.
        /// </summary>
        public SplitWindow(SplitSettings current, Palette palette, bool active)
        {
            colors = palette;
            Text = "Маршрутизация · EvriTro";
            ClientSize = new Size(460, 640);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Tahoma", 10F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            // Coordinates below are at 96 DPI and scaled to the screen's DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = colors.Canvas; ForeColor = colors.Ink;

            Place(Label("Маршрутизация", 16F, true), 24, 16, 412, 34);
            for (int i = 0; i < modes.Length; i++)
            {
                // Radio index i stands for (SplitMode)i and its text comes from Summary, so the
                // label and the mode cannot disagree.
                modes[i] = new RadioButton { Text = new SplitSettings { Mode = (SplitMode)i }.Summary, Checked = current.Mode == (SplitMode)i, Enabled = !active };
                Place(modes[i], 24, 58 + i * 30, 412, 28);
            }

            Place(Label("Сайты", 10F, true), 24, 156, 412, 24);
            site.Apply(colors); site.Enabled = !active;
            Place(site, 24, 182, 292, 44);
            SoftButton addSite = Button("Добавить", !active);
            Place(addSite, 324, 182, 112, 44);
            List(sites, 234, active);
            SoftButton removeSite = Button("Удалить сайт", !active);
            Place(removeSite, 24, 340, 150, 34);

            Place(Label("Приложения", 10F, true), 24, 388, 412, 24);
            List(apps, 414, active);
            SoftButton addApp = Button("Добавить приложение…", !active);
            Place(addApp, 24, 520, 220, 34);
            SoftButton removeApp = Button("Удалить", !active);
            Place(removeApp, 252, 520, 120, 34);

            message = Label(active ? "VPN подключён: правила доступны только для просмотра. Чтобы изменить их, сначала отключите VPN." : "", 9F);
            message.ForeColor = active ? colors.Muted : colors.Danger;
            Place(message, 24, 560, 412, 36);
            SoftButton save = Button("Сохранить", !active);
            save.Primary = true;
            Place(save, 196, 598, 120, 36);
            // This is the only button enabled in read-only mode. It closes with Cancel and leaves
            // Result null.
            SoftButton cancel = Button(active ? "Закрыть" : "Отмена", true);
            cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
            Place(cancel, 324, 598, 112, 36);

            sites.Items.AddRange(current.Sites.ToArray());
            apps.Items.AddRange(current.Apps.ToArray());
            addSite.Click += (s, e) => AddSite();
            // SuppressKeyPress keeps Enter from also reaching the text box.
            site.Input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddSite(); } };
            removeSite.Click += (s, e) => { if (sites.SelectedIndex >= 0) sites.Items.RemoveAt(sites.SelectedIndex); };
            removeApp.Click += (s, e) => { if (apps.SelectedIndex >= 0) apps.Items.RemoveAt(apps.SelectedIndex); };
            addApp.Click += (s, e) => AddApp();
            save.Click += (s, e) => Save();
        }

        Label Label(string text, float size, bool bold = false)
        {
            // UseMnemonic is off, so an '&' in a domain or error text shows as is.
            return new Label { Text = text, Font = new Font("Tahoma", size, bold ? FontStyle.Bold : FontStyle.Regular), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
        }

        SoftButton Button(string text, bool enabled)
        {
            return new SoftButton { Text = text, Colors = colors, BackColor = colors.Canvas, ForeColor = colors.Ink, Font = new Font("Tahoma", 9F), Enabled = enabled };
        }

        void List(ListBox list, int y, bool active)
        {
            list.BorderStyle = BorderStyle.FixedSingle; list.IntegralHeight = false; list.Enabled = !active;
            list.BackColor = colors.Surface; list.ForeColor = colors.Ink;
            Place(list, 24, y, 412, 98);
        }

        void Place(Control child, int x, int y, int width, int height)
        {
            child.SetBounds(x, y, width, height);
            Controls.Add(child);
        }

        void Note(string text) { message.Text = text; message.ForeColor = colors.Danger; }

        void AddSite()
        {
            try
            {
                string value = SplitSettings.NormalizeSite(site.Input.Text);
                if (!sites.Items.Contains(value)) sites.Items.Add(value);
                // The field is cleared only when the entry was accepted; on error the input stays
                // for correction.
                site.Input.Clear(); Note("");
            }
            catch (Exception exception) { site.Invalid = true; Note(exception.Message); }
        }

        void AddApp()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "Выберите приложение", Filter = "Приложения (*.exe)|*.exe" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The dialog's .exe filter does not replace this check; NormalizeApp can still
                    // reject the path, e.g. one with a comma.
                    string value = SplitSettings.NormalizeApp(dialog.FileName);
                    if (!apps.Items.Contains(value)) apps.Items.Add(value);
                    Note("");
                }
                catch (Exception exception) { Note(exception.Message); }
            }
        }

        void Save()
        {
            try
            {
                // The checked radio's index is taken as the mode, and everything is validated
                // again, including the 256 limit and OnlySelected needing an entry.
                Result = new SplitSettings { Mode = (SplitMode)Array.FindIndex(modes, m => m.Checked), Sites = sites.Items.Cast<string>().ToList(), Apps = apps.Items.Cast<string>().ToList() }.Validated();
                // Setting DialogResult closes the modal dialog; on an exception it stays open and
                // shows the message.
                DialogResult = DialogResult.OK;
            }
            catch (Exception exception) { Note(exception.Message); }
        }
    }
}
