// Stand-in for the game's platform layer (namespace Splatform): the platform user id that a map pin
// carries as its author. Only the string id the callers construct it from.
namespace Splatform
{
    public partial struct PlatformUserID
    {
        private readonly string m_id;

        public PlatformUserID(string id)
        {
            m_id = id ?? "";
        }

        public override string ToString()
        {
            return m_id ?? "";
        }
    }
}
