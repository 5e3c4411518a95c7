using System;
using System.Collections.Generic;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// One message between a game and the game server, "id/action?name=value&amp;name=value".
    /// A push from the server has no id; a request with id 0 gets no reply.
    /// </summary>
    public class GameMessage
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public int Id { get; set; }

        public string Action { get; set; }

        public string SessionId { get; set; }

        public string Received { get; set; }

        public string Sent { get; set; }

        /// <summary>
        /// Reads a request; a message that does not parse leaves Action empty.
        /// </summary>
        public void ProcessReceivedMessage(string message)
        {
            Received = message;
            Id = 0;
            Action = null;
            values.Clear();

            if (string.IsNullOrEmpty(message))
                return;

            int slash = message.IndexOf('/');
            if (slash < 0)
                return;

            int id = 0;
            string idText = message.Substring(0, slash);
            if (idText.Length > 0 && !int.TryParse(idText, out id))
                return;

            string rest = message.Substring(slash + 1);
            int query = rest.IndexOf('?');
            string action = query < 0 ? rest : rest.Substring(0, query);

            if (query >= 0)
            {
                foreach (string pair in rest.Substring(query + 1).Split('&'))
                {
                    if (pair.Length == 0)
                        continue;
                    int eq = pair.IndexOf('=');
                    string name = eq < 0 ? pair : pair.Substring(0, eq);
                    string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                    values[Uri.UnescapeDataString(name)] = Uri.UnescapeDataString(value);
                }
            }

            Id = id;
            Action = action;
        }

        public string GetValue(string name, string def)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : def;
        }

        /// <summary>
        /// Leaves result unchanged when the value is missing or not a number.
        /// </summary>
        public bool TryParseInt(string name, ref int result)
        {
            int parsed;
            if (!int.TryParse(GetValue(name, null), out parsed))
                return false;
            result = parsed;
            return true;
        }
    }
}
