using System;
using System.Collections.Generic;
using System.Text;

namespace Bootstrap
{
    /// <summary>
    /// Parses a command line of switches. A switch starts with "-" or "/", and a token after it that
    /// starts with neither is its value. Switches that were never added still parse; any other
    /// token makes the line invalid.
    /// </summary>
    internal class CommandLine
    {
        public class Parameter
        {
            public string Name;
            public string ValueName;
            public string Description;
            public bool IsSpecified;
            public string Value;
        }

        public bool IsValid;

        private readonly List<Parameter> AddedParameters = new List<Parameter>();
        private readonly Dictionary<string, Parameter> Parameters = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The switch's value starts as defaultValue; the guide shows valueName after the switch.
        /// </summary>
        public void AddParameter(string name, string valueName, string defaultValue, string description)
        {
            Parameter parameter = new Parameter { Name = name, ValueName = valueName, Value = defaultValue, Description = description };
            AddedParameters.Add(parameter);
            Parameters[name] = parameter;
        }

        public bool Validate(string[] args)
        {
            IsValid = true;
            Parameter last = null;
            foreach (string arg in args)
            {
                if (IsSwitch(arg))
                {
                    if (!Parameters.TryGetValue(arg, out last))
                    {
                        last = new Parameter { Name = arg };
                        Parameters[arg] = last;
                    }

                    last.IsSpecified = true;
                }
                else if (last != null)
                {
                    last.Value = arg;
                    last = null;
                }
                else
                {
                    IsValid = false;
                }
            }

            return IsValid;
        }

        /// <summary>
        /// Returns null for a switch that was neither added nor given.
        /// </summary>
        public Parameter GetParameter(string name)
        {
            Parameter parameter;
            Parameters.TryGetValue(name, out parameter);
            return parameter;
        }

        public string FormatGuide()
        {
            StringBuilder guide = new StringBuilder();
            foreach (Parameter parameter in AddedParameters)
            {
                guide.AppendLine(String.IsNullOrEmpty(parameter.ValueName) ? parameter.Name : parameter.Name + " <" + parameter.ValueName + ">");
                guide.AppendLine("    " + parameter.Description.Replace("\n", "\n    "));
            }

            return guide.ToString();
        }

        private static bool IsSwitch(string arg)
        {
            return arg.StartsWith("-") || arg.StartsWith("/");
        }
    }
}
