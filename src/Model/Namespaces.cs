// Namespaces of the agent that service bundle files import without using a type of theirs.
namespace Brimerel.Agent.Service.Model.Const
{
}

namespace Brimerel.Agent.Service.Model.Ednet
{
}

namespace Brimerel.Agent.Service.Model.TenatInstrument
{
}

namespace Brimerel.ICSCommon.Model.Basic
{
}

namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>
    /// The instrument settings row of the local agent database.
    /// </summary>
    public class InstSettings
    {
        public bool IsAlmanacEnabled { get; set; }
    }
}
