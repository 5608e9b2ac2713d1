// Stand-in for the Utility.CommandLine.Arguments package, which is not served here; written from its
// caller, CaldaVia_CLI's Program: the Operands and Argument attributes and Arguments.Populate().
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Utility.CommandLine
{
    /// <summary>Marks the string[] property that receives the operands (every token that is no option).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OperandsAttribute : Attribute
    {
    }

    /// <summary>Marks a property as the option -short / --long; a bool property is a flag.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ArgumentAttribute : Attribute
    {
        public ArgumentAttribute(char shortName, string longName, string helpText = null)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }
        public string LongName { get; }
    }

    public static class Arguments
    {
        /// <summary>
        /// Fills the static properties of the calling class from Environment.GetCommandLineArgs().
        /// Element 0, the program's path, is the first operand. Throws ArgumentException for an unknown
        /// option, an option without its value, or a value that does not convert to the property's type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Populate()
        {
            var type = new StackFrame(1).GetMethod()?.DeclaringType
                       ?? throw new InvalidOperationException("The calling class is unknown.");
            var properties = type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var tokens = Environment.GetCommandLineArgs();
            var operands = new List<string>();

            for (var i = 0; i < tokens.Length; i++)
            {
                var token = tokens[i];
                if (i == 0 || token.Length < 2 || token[0] != '-')
                {
                    operands.Add(token);
                    continue;
                }

                var property = properties.FirstOrDefault(p => p.GetCustomAttribute<ArgumentAttribute>() is { } a
                    && (token.StartsWith("--") ? token.Substring(2) == a.LongName : token.Length == 2 && token[1] == a.ShortName))
                    ?? throw new ArgumentException($"Unknown option {token}.");

                if (property.PropertyType == typeof(bool))
                {
                    property.SetValue(null, true);
                    continue;
                }

                if (++i >= tokens.Length) throw new ArgumentException($"Option {token} needs a value.");
                try
                {
                    property.SetValue(null, Convert.ChangeType(tokens[i], property.PropertyType, CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                {
                    throw new ArgumentException($"Option {token}: '{tokens[i]}' is not a valid {property.PropertyType.Name}.", e);
                }
            }

            properties.FirstOrDefault(p => p.IsDefined(typeof(OperandsAttribute)))?.SetValue(null, operands.ToArray());
        }
    }
}
