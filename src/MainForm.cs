/*
 * Shows one node's settings as editable JSON text and logs what the node pushes. When the window
 * first shows, it opens the link for the pin, wires the link's events, enables Get and Set, and
 * then loads the settings. The buttons and that first load each pass the reply through Fill, which
 * writes it to the box or reports that there was no reply. Closing the window disposes the link.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Hub
{
    internal sealed class MainForm : Form
    {
        private readonly Label status = new Label { Dock = DockStyle.Top };
        private readonly TextBox box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both };
        private readonly Button get = new Button { Text = "Get", Enabled = false };
        private readonly Button set = new Button { Text = "Set", Enabled = false };
        private readonly ListBox log = new ListBox { Dock = DockStyle.Bottom, Height = 150 };
        private psnpn1117r2_app_link link;

        public MainForm(string pin)
        {
            Text = pin;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            buttons.Controls.AddRange(new Control[] { get, set });
            // Docking runs from the last control to the first, so the box fills what is left.
            Controls.AddRange(new Control[] { box, buttons, log, status });
            Shown += async (s, e) =>
            {
                link = await psnpn1117r2_app_link.Open(pin, true);
                // A null link means the open failed, so the buttons stay disabled and their
                // handlers cannot run without a link.
                if (link == null) { status.Text = "No node answers for " + pin; return; }
                status.Text = "Connected to " + pin;
                // The link may raise these off the window's thread.
                link.Node += body => BeginInvoke((Action)(() => Log(5, body)));
                link.Pushed += (type, body) => BeginInvoke((Action)(() => Log(type, body)));
                link.Closed += () => BeginInvoke((Action)(() => { status.Text = "Closed"; get.Enabled = set.Enabled = false; }));
                get.Enabled = set.Enabled = true;
                Fill(await link.Get());
            };
            get.Click += async (s, e) => Fill(await link.Get());
            set.Click += async (s, e) =>
            {
                // Only a JSON object is sent; an array, a number or unparsable text stops here.
                Dictionary<string, object> settings = J.Parse(box.Text) as Dictionary<string, object>;
                if (settings == null) status.Text = "Not a JSON object";
                else Fill(await link.Set(settings));
            };
            // The link is still null here when the open failed or has not finished.
            FormClosing += (s, e) => link?.Dispose();
        }

        private void Fill(object settings)
        {
            if (settings == null) status.Text = "No reply";
            else box.Text = J.Text(settings);
        }

        private void Log(int type, object body)
        {
            // Each entry holds the psí1103r1_now stamp, the frame type and the body as JSON; Node
            // bodies are logged under type 5.
            log.Items.Add(psí1103r1.psí1103r1_now() + " " + type + " " + J.Text(body));
        }
    }
}
