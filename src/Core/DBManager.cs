using System.Data;
using System.Text;

namespace RaldaNo.EvtaRia.Core
{
    public static class DBManager
    {
        /// <summary>
        /// The command's text, then a line "name = value" for each of its parameters.
        /// </summary>
        public static string BuildCommandError(IDbCommand command)
        {
            var text = new StringBuilder(command.CommandText);
            foreach (IDataParameter parameter in command.Parameters)
                text.AppendFormat("\n{0} = {1}", parameter.ParameterName, parameter.Value);
            return text.ToString();
        }
    }
}
