/*
 * Builds the server's control window. The URL and response boxes are copied into the Server on
 * each Start click, and the server's log callback replaces the log box text. Labels show the
 * database connect result and the public IP. A grid lists registered users from DB. A one-second
 * timer reloads the grid whenever the static DB.szState is not "LOAD", so a change made through
 * any DB instance shows within a second.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FC_MOD_Manager_Server
{
    class MainForm : Form
    {
        private Server server;

        private DB db = new DB();

        private TextBox txtUrl = new TextBox(), txtResponse = new TextBox(), txtLog = new TextBox();

        private Label lblDatabase = new Label(), lblPublicIP = new Label();

        private DataGridView gridUsers = new DataGridView();

        private Timer timer = new Timer();

        public MainForm()
        {
            // The server may log from another thread, so BeginInvoke moves the text update onto
            // the UI thread; each message replaces the whole log rather than adding to it.
            server = new Server(log => BeginInvoke(new Action(() => txtLog.Text = log)));

            Text = "FC MOD Manager Server";
            ClientSize = new Size(640, 480);

            Button btnStart = new Button(), btnStop = new Button();
            btnStart.Text = "Start";
            btnStart.Location = new Point(440, 8);
            btnStart.Click += (sender, e) =>
            {
                // The values are read again on every click, so edits made while stopped take
                // effect at the next Start.
                server.Url = txtUrl.Text;
                server.Response = txtResponse.Text;
                server.Start();
            };
            btnStop.Text = "Stop";
            btnStop.Location = new Point(530, 8);
            btnStop.Click += (sender, e) => server.Stop();

            Label lblUrl = new Label(), lblResponse = new Label();
            lblUrl.Text = "URL";
            lblUrl.Location = new Point(10, 12);
            lblResponse.Text = "Response";
            lblResponse.Location = new Point(10, 40);

            txtUrl.Text = "http://" + server.GetLocalIP() + ":8080/";
            txtUrl.SetBounds(110, 10, 320, 20);
            txtResponse.Text = "FC MOD Manager Server";
            txtResponse.SetBounds(110, 38, 320, 20);

            // The status text is shown as it is; the check further down relies on connect
            // returning exactly "OK".
            lblDatabase.Text = "Database: " + db.connect();
            lblDatabase.SetBounds(10, 66, 620, 20);
            try
            {
                // Looking up the public IP can fail, for example with no network. The exception
                // message is shown instead so the window still opens.
                lblPublicIP.Text = "Public IP: " + server.GetPublicIP();
            }
            catch (Exception ex)
            {
                lblPublicIP.Text = "Public IP: " + ex.Message;
            }
            lblPublicIP.SetBounds(10, 88, 620, 20);

            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.SetBounds(10, 112, 620, 120);

            gridUsers.ReadOnly = true;
            gridUsers.SetBounds(10, 240, 620, 230);

            Controls.AddRange(new Control[] {
                lblUrl, txtUrl, lblResponse, txtResponse, btnStart, btnStop,
                lblDatabase, lblPublicIP, txtLog, gridUsers });

            // Users are loaded at startup only when the database connected, because getDataSet on
            // a failed connection has nothing to show.
            if (lblDatabase.Text == "Database: OK")
            {
                loadUsers();
            }

            timer.Interval = 1000;
            timer.Tick += (sender, e) =>
            {
                // The flag is set back to "LOAD" before loading, so each change causes one reload
                // until something writes another state, such as "INSERT" after a register.
                if (DB.szState != "LOAD")
                {
                    DB.szState = "LOAD";
                    loadUsers();
                }
            };
            timer.Start();

            // Closing the window stops the server so its listener does not outlive the form.
            FormClosing += (sender, e) => server.Stop();
        }

        private void loadUsers()
        {
            gridUsers.DataSource = db.getDataSet("Registered").Tables["Registered"];
        }
    }
}
