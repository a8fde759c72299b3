/*
 * Keeps one PCInterface per identifier in a static registry, so callers on the same port share one
 * link. GetLivePCInstance looks up an entry or creates one. Open does not reopen a link that is
 * already open, Close leaves the link open, and Dispose removes the entry so the next lookup
 * builds a new instance.
 */
using System.Linq;
using System.Collections.Generic;

using BRADEDEX.Communication;
using BRADEDEX.Communication.Interface;

namespace BRADEDEX.Communication.NewLive
{
    public class LivePCInterface : PCInterface
    {
        private string identifier;
        
        private static List<LivePCInterface> instances = new List<LivePCInterface>();

        private LivePCInterface(ICom communicationInterface, string identifier)
            : base(communicationInterface)
        {
            this.identifier = identifier;
            instances.Add(this);
        }

        public static LivePCInterface GetLivePCInstance(ICom communicationInterface, string identifier)
        {
            // If an entry with this identifier already exists, it is returned and the
            // communicationInterface passed in is ignored.
            LivePCInterface instance = instances.Where(obj => obj.identifier == identifier).FirstOrDefault();
            if (instance == null)
            {
                instance = new LivePCInterface(communicationInterface, identifier);
            }
            return instance;
        }

        public new bool Open()
        {
            return communicationInterface.IsOpen || base.Open();
        }

        public new bool Close()
        {
            return true;
        }

        public new void Dispose()
        {
            if (IsOpen)
            {
                base.Dispose();
            }
            instances.Remove(this);
        }
    }
}
