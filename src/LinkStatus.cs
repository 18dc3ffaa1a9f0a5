namespace Solnevik.AtConfig
{
    internal sealed class LinkStatus
    {
        public LinkStatus(bool online, int csq)
        {
            Online = online;
            Csq = csq;
        }

        public bool Online { get; }
        public int Csq { get; }
    }
}
