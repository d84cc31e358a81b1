/*
 * Plain settable holder for ping interval, ping timeout, upgrade list and sid.
 */
using System.Collections.Generic;

namespace rallavio.Services
{
    public class SocketIOPing
    {
        public int pingInterval { get; set; }

        public int pingTimeout { get; set; }

        public List<string> upgrades { get; set; }

        public string sid { get; set; }
    }
}
