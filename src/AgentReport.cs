/*
 * Holds one immutable report made of computer, user and meta parts, each of a type the caller
 * chooses.
 */
namespace ZalneVan
{
    public class AgentReport<TComputer, TUser, TMeta>
    {
        public AgentReport(TComputer computer, TUser user, TMeta meta)
        {
            this.Computer = computer;
            this.User = user;
            this.Meta = meta;
        }

        public TComputer Computer { get; }
        public TUser User { get; }
        public TMeta Meta { get; }
    }
}
