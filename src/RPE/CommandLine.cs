/*
 * Parses and validates command-line arguments against a table of registered options, and prints a
 * usage screen built from the same table. Callers register options, their parameters, help
 * options, required options and examples, then call Parse; internalParseAll fills in the values,
 * and Parse checks that every present option and the global option got all their parameters.
 * Results are read back through HasOption and GetOptionParam. An option or parameter counts as
 * given once its Data is non-empty, so the same CommandData objects hold both the definition and
 * the parsed value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RPE
{
	class CommandLine
	{
        /// <summary>
        /// One entry serves as either an option or a parameter: an option keeps its parameters in
        /// Params, while a parameter's Params stays empty. For an option, parsing sets Data to the
        /// option name to mark it present; for a parameter, Data holds the argument text.
        /// </summary>
        private class CommandData
        {
            public string Name { get; set; } = "";
            public string Data { get; set; } = "";
            public string HelpMessage { get; set; } = "";
            public List<CommandData> Params { get; set; } = new List<CommandData>();
        }

        internal string Title { get; set; } = "";
        internal string Version { get; set; } = "";

        private IEnumerable<CommandData> GetParams()
        {
            foreach (KeyValuePair<string, CommandData> option in data)
            {
                foreach (CommandData par in option.Value.Params)
                {
                    yield return par;
                }
            }
        }

        string name = "";
        readonly string globalOptionName = "";
        /// <summary>
        /// Options keyed by exact name; the default comparer makes lookup case-sensitive, so
        /// "/Password" does not match an option registered as "password".
        /// </summary>
        Dictionary<string, CommandData> data = new Dictionary<string, CommandData>();
        List<string> exampleMessages = new List<string>();
        List<string> helpOptions = new List<string>();
        List<string> requiredOptions = new List<string>();

        /// <summary>
        /// Builds the placeholder text for an option's parameters, each as "&lt;name&gt; " with a
        /// trailing space, for example "&lt;password&gt; ". Throws KeyNotFoundException if cmdName
        /// was never added.
        /// </summary>
        string ParamName(string cmdName)
        {
            string result = "";
            foreach (var param in data[cmdName].Params)
            {
                result += string.Format("<{0}> ", param.Name);
            }
            return result;
        }

        /// <summary>
        /// Unlike direct indexing, an unknown name surfaces as ArgumentException, which Parse
        /// catches and turns into a false result.
        /// </summary>
        CommandData GetOption(string optName)
        {
            if (!data.ContainsKey(optName))
            {
                // Unknown argument
                throw new ArgumentException();
            }

            return data[optName];
        }

        internal CommandLine(string exeName)
        {
            name = exeName;
        }

        internal void ShowTitle()
        {
            Console.WriteLine(string.Format("{0} {1}", Title, Version));
            Console.WriteLine("");
        }

        internal void WriteUsageLine(string value, string message = "")
        {
            const int w = 16;

            string str = string.Format("        {0}", value.PadRight(w, ' '));
            if (!string.IsNullOrWhiteSpace(message))
            {
                str += string.Format(": {0}", message);
            }

            Console.WriteLine(str);
        }

        internal void ShowUsage()
        {
            // > usage
            Console.Write(string.Format("Usage: {0}  {1}", name, ParamName("")));
            foreach (var option in requiredOptions)
            {
                Console.Write(string.Format("/{0} {1}", option, ParamName(option)));
            }
            Console.WriteLine("[options...]");
            Console.WriteLine("");

            // > parameters
            Console.WriteLine("Parameters:");
            foreach (var par in GetParams())
            {
                if (par.HelpMessage != "")
                {
                    WriteUsageLine(string.Format("<{0}>", par.Name), par.HelpMessage);
                }
            }
            Console.WriteLine("");

            // > options
            Console.WriteLine("Options:");
            foreach (var option in data.Select(s => s.Value))
            {
                if (option.HelpMessage != "")
                {
                    WriteUsageLine(string.Format("/{0} {1}", option.Name, ParamName(option.Name)), option.HelpMessage);
                }
            }
            Console.WriteLine("");

            // > examples
            Console.WriteLine("Examples:");
            foreach (var example in exampleMessages)
            {
                WriteUsageLine(string.Format("> {0} {1}", name, example));
            }
            Console.WriteLine("");
        }

        /// <summary>
        /// Surrounding quotes are trimmed from every token. A token starting with "/" selects an
        /// option, unless the selected option's parameters are not yet full. Following tokens fill
        /// that option's parameters in order, and once they are full, later tokens go to the global
        /// option's parameters.
        /// </summary>
        void internalParseAll(string[] args)
        {
            // State carried across tokens: the option receiving parameters, how many of its
            // parameters are filled and how many global parameters are filled. Trace for {out.hex,
            // /password, /ab, /output, dir}: out.hex becomes the first global parameter, /password
            // selects password, /ab fills its still-empty parameter, /output selects output
            // because password is full, and dir fills output's parameter.
            string selectedName = globalOptionName;
            int selectedParams = 0;
            int globalParams = 0;

            // Double quote treatment
            // {"a b"} does not distinguish between single {"a} and the above
            foreach (var t in args.Select(s => s.Trim('\"')))
            {
                // Treat "/" as a leading option name for identifying the parameter name, unless the
                // selected option still waits for a parameter (a password may start with "/")
                if (t.FirstOrDefault() == '/' && (selectedName == globalOptionName || selectedParams >= GetOption(selectedName).Params.Count()))
                {
                    // Selecting an unregistered name makes GetOption throw, so an unknown option
                    // fails the parse. An option without parameters is full at once, so the next
                    // plain token goes to the global option.
                    selectedName = t.TrimStart('/');
                    selectedParams = 0;

                    if (GetOption(selectedName).Data != "")
                    {
                        // Option is already registered
                        throw new ArgumentException();
                    }
                    // Storing the name in Data marks the option as present, both for HasOption and
                    // for the duplicate check above.
                    GetOption(selectedName).Data = selectedName;
                    continue;
                }

                // Add parameter to the option
                if (selectedName != globalOptionName)
                {
                    var p = GetOption(selectedName).Params;
                    if (selectedParams < p.Count())
                    {
                        p[selectedParams++].Data = t;
                        continue;
                    }
                    // The selected option is full, so the token falls through to the global block
                    // below.
                    selectedName = globalOptionName;
                }

                // Add parameters to the global options
                if (selectedName == globalOptionName)
                {
                    var p = GetOption(globalOptionName).Params;
                    // More plain tokens than global parameters is an error; with one global
                    // parameter, a second input file fails the parse.
                    if (globalParams >= p.Count())
                    {
                        // Too many arguments
                        throw new ArgumentException();
                    }
                    p[globalParams++].Data = t;
                }
            }
        }

        internal bool Parse(string[] args)
        {
            try
            {
                internalParseAll(args);

                // Help options may not have required options or options with mandatory parameters
                if (HasHelpOption())
                {
                    // Returns before any completeness check, so "/?" alone succeeds even though
                    // the input file and password are missing; Main then shows usage on the same
                    // HasHelpOption test.
                    return true;
                }

                // Check required options
                foreach (var option in data.Where(s => HasOption(s.Key)))
                {
                    // Check the mandatory parameters of the option
                    if (option.Value.Params.Where(s => s.Data == "").Any())
                    {
                        // Too few arguments
                        throw new ArgumentException();
                    }
                }

                // Check the mandatory parameter of the global option
                if (GetOption(globalOptionName).Params.Where(s => s.Data == "").Any())
                {
                    // The global option's parameters are checked separately from the present
                    // options, so a command line with /password but no input file fails here.
                    throw new ArgumentException();
                }

                // Check if required options are set
                if (!HasRequiredOptions())
                {
                    // Checked last because the loop above only looks at options that are present,
                    // so a missing /password is caught here.
                    throw new ArgumentException();
                }
            }
            catch (ArgumentException)
            {
                // Every parse or validation failure above signals with ArgumentException, so each
                // one ends as a plain false with no detail.
                return false;
            }

            return true;
        }

        internal bool HasHelpOption()
        {
            foreach (var option in helpOptions)
            {
                if (HasOption(option))
                {
                    return true;
                }
            }

            return false;
        }

        internal bool HasRequiredOptions()
        {
            foreach (var option in requiredOptions)
            {
                if (!HasOption(option))
                {
                    return false;
                }
            }
            return true;
        }

        internal void SetHelpOptions(params string[] optNames)
        {
            helpOptions.AddRange(optNames);
        }

        internal void RequiredOptions(params string[] optNames)
        {
            requiredOptions.AddRange(optNames);
        }

        /// <summary>
        /// Registering a name again replaces the earlier entry and drops any parameters already
        /// added to it.
        /// </summary>
        internal void AddOption(string optName, string helpMessage = "")
        {
            CommandData option = new CommandData();
            option.Name = optName;
            option.HelpMessage = helpMessage;
            data[optName] = option;
        }

        /// <summary>
        /// Parameters are filled in the order they are added here; the option must already exist,
        /// or the indexer throws KeyNotFoundException.
        /// </summary>
        internal void AddOptionParam(string optName, string paramName, string helpMessage = "")
        {
            // Parameters can only be added to an option
            var option = data[optName];

            CommandData param = new CommandData();
            param.Name = paramName;
            param.HelpMessage = helpMessage;
            option.Params.Add(param);
        }

        internal void AddExample(string message)
        {
            exampleMessages.Add(message);
        }

        internal bool HasOption(string optName)
        {
            if (!data.ContainsKey(optName)) return false;

            return (data[optName].Data != "");
        }

        internal string GetGlobalParam()
        {
            return GetOptionParam(globalOptionName);
        }

        /// <summary>
        /// Returns only the first parameter's value, or an empty string for an unknown name or for
        /// an option that was not given.
        /// </summary>
        internal string GetOptionParam(string optName)
        {
            if (!data.ContainsKey(optName)) return "";

            return data[optName].Params.FirstOrDefault().Data;
        }
    }
}
