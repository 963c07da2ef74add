// Stand-in for the Microsoft Script Control (MSScriptControl.ScriptControlClass, the Windows COM host
// of VBScript). The Windows script engine is not rebuilt here. This host runs the plain VBScript
// subset a package's custom script uses to talk to the objects added with AddObject: Sub ... End Sub
// blocks, property assignments and method calls on added objects ("CirrusHost.ForceReboot = True",
// "Call CirrusHost.X(1, "a")"), calls of other Subs, Dim and local variables, literals (True, False,
// Nothing, numbers, "strings") and comments. Anything else (If, loops, CreateObject, operators)
// throws NotSupportedException naming the line, as a script error would. Statements outside a Sub
// run when the code is added. There are no loops, so Timeout never triggers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MSScriptControl
{
    /// <summary>
    /// Splits added VBScript into statements, files each under the open Sub or a global list, and
    /// runs the global list at once, keeping Subs by case-insensitive name with their parameter
    /// names. Run later binds a Sub's arguments as locals and interprets its body by regex
    /// matching. Properties and methods of the objects registered with AddObject are found
    /// case-insensitively by reflection, and values are converted with Convert.ChangeType.
    /// </summary>
    public class ScriptControlClass
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        private static readonly Regex SubStart = new Regex(@"^Sub\s+(\w+)\s*(?:\((.*)\))?$", RegexOptions.IgnoreCase);
        private static readonly Regex Assignment = new Regex(@"^(\w+)(?:\.(\w+))?\s*=\s*(.+)$");
        private static readonly Regex CallStatement = new Regex(@"^(?:Call\s+)?(\w+)(?:\.(\w+))?\s*(?:\((.*)\)|\s+(.+))?$", RegexOptions.IgnoreCase);

        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, KeyValuePair<string[], List<string>>> _subs = new Dictionary<string, KeyValuePair<string[], List<string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only stored here; the Script Control uses AllowUI to permit user interface such as
        /// MsgBox, which this stub does not run at all.
        /// </summary>
        public bool AllowUI { get; set; }
        public string Language { get; set; }
        public int Timeout { get; set; }
        /// <summary>
        /// Only stored here; in the Script Control this restricts the objects a script may create
        /// or use, while this stub applies no such restriction.
        /// </summary>
        public bool UseSafeSubset { get; set; }

        public void AddObject(string Name, object Object, bool AddMembers = false)
        {
            if (AddMembers) throw new NotSupportedException("The script host stand-in does not add an object's members to the global namespace.");
            _objects[Name] = Object;
        }

        public void AddCode(string Code)
        {
            CheckLanguage();
            var global = new List<string>();
            List<string> body = null;
            foreach (var line in Statements(Code))
            {
                var sub = SubStart.Match(line);
                if (sub.Success)
                {
                    if (body != null) throw new NotSupportedException("Nested Sub: " + line);
                    var parameters = sub.Groups[2].Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
                    body = new List<string>();
                    _subs[sub.Groups[1].Value] = new KeyValuePair<string[], List<string>>(parameters, body);
                }
                else if (Regex.IsMatch(line, @"^End\s+Sub$", RegexOptions.IgnoreCase))
                {
                    if (body == null) throw new NotSupportedException("End Sub without Sub");
                    body = null;
                }
                else (body ?? global).Add(line);
            }
            if (body != null) throw new NotSupportedException("Sub without End Sub");
            Execute(global, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        public object Run(string ProcedureName, ref object[] Parameters)
        {
            CheckLanguage();
            Call(ProcedureName, Parameters ?? new object[0]);
            // Always null here, whereas the Script Control returns the value of a called Function;
            // this stub knows only Subs, which give no value.
            return null;
        }

        private void CheckLanguage()
        {
            if (!string.Equals(Language, "VBScript", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The script host stand-in runs VBScript only, not " + Language);
        }

        private void Call(string name, object[] args)
        {
            KeyValuePair<string[], List<string>> sub;
            if (!_subs.TryGetValue(name, out sub)) throw new MissingMethodException("No Sub named " + name);
            if (args.Length != sub.Key.Length) throw new ArgumentException(string.Format("Sub {0} takes {1} arguments, not {2}", name, sub.Key.Length, args.Length));
            var locals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < args.Length; i++) locals[Regex.Replace(sub.Key[i], @"^(ByVal|ByRef)\s+", "", RegexOptions.IgnoreCase)] = args[i];
            Execute(sub.Value, locals);
        }

        private void Execute(IEnumerable<string> statements, Dictionary<string, object> locals)
        {
            foreach (var line in statements)
            {
                if (Regex.IsMatch(line, @"^Dim\s+\w+(\s*,\s*\w+)*$", RegexOptions.IgnoreCase))
                {
                    foreach (var v in line.Substring(3).Split(',')) locals[v.Trim()] = null;
                    continue;
                }
                var set = Assignment.Match(line);
                if (set.Success && !line.StartsWith("Call ", StringComparison.OrdinalIgnoreCase))
                {
                    var value = Evaluate(set.Groups[3].Value.Trim(), locals);
                    if (!set.Groups[2].Success) { locals[set.Groups[1].Value] = value; continue; }
                    var target = Object(set.Groups[1].Value);
                    var property = target.GetType().GetProperty(set.Groups[2].Value, Members);
                    if (property == null || !property.CanWrite) throw new MissingMemberException(set.Groups[1].Value, set.Groups[2].Value);
                    property.SetValue(target, Convert(value, property.PropertyType));
                    continue;
                }
                var call = CallStatement.Match(line);
                if (!call.Success || (!call.Groups[2].Success && !_subs.ContainsKey(call.Groups[1].Value)))
                    throw new NotSupportedException("VBScript statement not supported by the script host stand-in: " + line);
                var args = Arguments(call.Groups[3].Success ? call.Groups[3].Value : call.Groups[4].Value).Select(a => Evaluate(a, locals)).ToArray();
                if (!call.Groups[2].Success) { Call(call.Groups[1].Value, args); continue; }
                var obj = Object(call.Groups[1].Value);
                var method = obj.GetType().GetMethods(Members).FirstOrDefault(m => string.Equals(m.Name, call.Groups[2].Value, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Length);
                if (method == null) throw new MissingMethodException(call.Groups[1].Value, call.Groups[2].Value);
                method.Invoke(obj, method.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray());
            }
        }

        private object Object(string name)
        {
            object obj;
            if (!_objects.TryGetValue(name, out obj)) throw new MissingMemberException("No object named " + name + " was added to the script host");
            return obj;
        }

        private object Evaluate(string expression, Dictionary<string, object> locals)
        {
            double number;
            if (expression.Length >= 2 && expression[0] == '"' && expression[expression.Length - 1] == '"' && !Regex.IsMatch(expression.Substring(1, expression.Length - 2), "(?<!\")\"(?!\")"))
                return expression.Substring(1, expression.Length - 2).Replace("\"\"", "\"");
            if (expression.Equals("True", StringComparison.OrdinalIgnoreCase)) return true;
            if (expression.Equals("False", StringComparison.OrdinalIgnoreCase)) return false;
            if (expression.Equals("Nothing", StringComparison.OrdinalIgnoreCase)) return null;
            if (double.TryParse(expression, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return number % 1 == 0 && Math.Abs(number) <= int.MaxValue ? (object)(int)number : number;
            if (locals.ContainsKey(expression)) return locals[expression];
            var member = Regex.Match(expression, @"^(\w+)\.(\w+)$");
            if (member.Success)
            {
                var obj = Object(member.Groups[1].Value);
                var property = obj.GetType().GetProperty(member.Groups[2].Value, Members);
                if (property == null) throw new MissingMemberException(member.Groups[1].Value, member.Groups[2].Value);
                return property.GetValue(obj);
            }
            throw new NotSupportedException("VBScript expression not supported by the script host stand-in: " + expression);
        }

        private static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value)) return value;
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>Splits on a separator outside string literals.</summary>
        private static IEnumerable<string> Split(string text, char separator)
        {
            var quoted = false;
            var start = 0;
            for (var i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] == '"') quoted = !quoted;
                if (i == text.Length || (!quoted && text[i] == separator)) { yield return text.Substring(start, i - start); start = i + 1; }
            }
        }

        private static IEnumerable<string> Arguments(string list)
        {
            return string.IsNullOrWhiteSpace(list) ? Enumerable.Empty<string>() : Split(list, ',').Select(a => a.Trim());
        }

        /// <summary>Lines and ':'-separated statements, without comments and blank ones.</summary>
        private static IEnumerable<string> Statements(string code)
        {
            foreach (var line in Regex.Split(code ?? "", "\r\n|\n|\r"))
                foreach (var statement in Split(StripComment(line), ':'))
                {
                    var s = statement.Trim();
                    if (s.Length > 0 && !Regex.IsMatch(s, @"^Rem(\s|$)", RegexOptions.IgnoreCase)) yield return s;
                }
        }

        private static string StripComment(string line)
        {
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == '\'' && !quoted) return line.Substring(0, i);
            }
            return line;
        }
    }
}
