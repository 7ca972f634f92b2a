using System;
using System.Linq;

namespace briveDor.Parameters
{
    /// <summary>
    /// A parameter set as it travels on the wire: "NAME,f1,f2,...", without the leading '$' and the
    /// trailing '\n'. Each named set has a static Name, a static FromString and a ToString giving
    /// the same text.
    /// </summary>
    public abstract class ParamSet
    {
        /// <summary>
        /// The fields after the name, e.g. "MODE,RUN" gives { "RUN" }.
        /// </summary>
        protected static string[] Fields(string s)
        {
            return s.Split(',').Skip(1).ToArray();
        }

        /// <summary>
        /// The name followed by the fields, comma separated, e.g. "MODE,RUN".
        /// </summary>
        protected static string Join(ParamSetName name, params object[] fields)
        {
            return string.Join(",", new object[] { name }.Concat(fields));
        }

        protected static T ParseEnum<T>(string s) where T : struct
        {
            return (T)Enum.Parse(typeof(T), s);
        }

        /// <summary>
        /// Booleans travel as State names: ENABLED is true, DISABLED is false.
        /// </summary>
        protected static bool ParseState(string s)
        {
            return ParseEnum<State>(s) == State.ENABLED;
        }

        protected static State ToState(bool b)
        {
            return b ? State.ENABLED : State.DISABLED;
        }
    }

    /// <summary>
    /// The controller's ACK or NACK reply.
    /// </summary>
    public class SimpleParamSet : ParamSet
    {
        public SimpleResponseType Type { get; }

        public SimpleParamSet(SimpleResponseType type)
        {
            Type = type;
        }

        public static SimpleParamSet FromString(string s)
        {
            return new SimpleParamSet(ParseEnum<SimpleResponseType>(s));
        }

        public override string ToString()
        {
            return Type.ToString();
        }
    }

    /// <summary>
    /// Asks the controller to restore its defaults; it carries no fields.
    /// </summary>
    public class DefaultParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.DEFAULT;

        public override string ToString()
        {
            return Join(Name);
        }
    }
}
