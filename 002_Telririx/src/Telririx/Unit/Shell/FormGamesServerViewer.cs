/*
 * Shows the game server's connections and a running log of the messages it processes, in two list
 * views. After construction, Init must be called to attach the form to the host's server. Init
 * subscribes to the server's two events and fills the connection list once. Both handlers pass
 * their list updates to the form's thread through BeginInvoke. Closing the form unsubscribes them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    /// <summary>
    /// The comms viewer: the game server's connections, and each message in and out as the
    /// server handles it.
    /// </summary>
    public class FormGamesServerViewer : Form
    {
        private readonly ListView connectionsList;
        private readonly ListView messagesList;
        private IGameServer gameServer;

        public FormGamesServerViewer()
        {
            Text = "Comms Viewer";
            Size = new Size(900, 600);

            connectionsList = NewList("connectionsList", "No", "Status", "Session", "Interface", "Address");
            connectionsList.Dock = DockStyle.Top;
            connectionsList.Height = 150;
            messagesList = NewList("messagesList", "Time", "Session", "Received", "Sent");
            messagesList.Dock = DockStyle.Fill;

            // The Fill list is added before the Top list so the Top strip is laid out first and
            // the messages take only the space below it. Swapping the two adds would let the
            // messages list lie under the connections.
            Controls.Add(messagesList);
            Controls.Add(connectionsList);
            FormClosed += new FormClosedEventHandler(FormGamesServerViewer_FormClosed);
        }

        public void Init(IGameServerHost gameServerHost)
        {
            gameServer = gameServerHost.Instance;
            gameServer.ConnectionListChanged += new EventHandler(gameServer_ConnectionListChanged);
            gameServer.GameMessageProcessed += new GameMessageProcessedHandler(gameServer_GameMessageProcessed);
            ShowConnections();
        }

        private static ListView NewList(string name, params string[] columns)
        {
            ListView list = new ListView();
            list.Name = name;
            list.View = View.Details;
            list.FullRowSelect = true;
            foreach (string column in columns)
            {
                list.Columns.Add(column, 160);
            }
            return list;
        }

        private void gameServer_ConnectionListChanged(object sender, EventArgs e)
        {
            BeginInvoke(new Action(ShowConnections));
        }

        /// <summary>
        /// The list is cleared and rebuilt from the server's whole connection list on every change,
        /// so stale rows never linger.
        /// </summary>
        private void ShowConnections()
        {
            connectionsList.Items.Clear();
            foreach (ClientConnection connection in gameServer.ConnectionList)
            {
                // A connection with no address gets a null cell, which shows as blank.
                connectionsList.Items.Add(new ListViewItem(new[] { connection.ConnectionNo.ToString(), connection.Status, connection.SessionId,
                    connection.InterfaceId, connection.IPAddress == null ? null : connection.IPAddress.ToString() }));
            }
        }

        private void gameServer_GameMessageProcessed(GameMessage gameMessage)
        {
            BeginInvoke(new Action(() =>
            {
                // The time is read when the row is added on the UI thread, not when the server
                // handled the message, and is formatted like 14:05:09.123.
                ListViewItem item = messagesList.Items.Add(new ListViewItem(new[] { DateTime.Now.ToString("HH:mm:ss.fff"), gameMessage.SessionId, gameMessage.Received, gameMessage.Sent }));
                item.EnsureVisible();
            }));
        }

        /// <summary>
        /// gameServer stays null if Init was never called. Removing a new delegate works because
        /// delegates with the same target and method compare equal.
        /// </summary>
        private void FormGamesServerViewer_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (gameServer != null)
            {
                gameServer.ConnectionListChanged -= new EventHandler(gameServer_ConnectionListChanged);
                gameServer.GameMessageProcessed -= new GameMessageProcessedHandler(gameServer_GameMessageProcessed);
            }
        }
    }
}
