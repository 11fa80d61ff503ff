// Stand-in for the pattern generator GenTmpl.dll, which the runtime calls for every generated
// value. Written for this project from what the runtime needs; ../shared/runtime.md describes it.
using System;
using System.Collections.Generic;
using System.Text;


namespace GenTmpl
{
    public class TEMPLATE_GEN
    {
        public Dictionary<string, string> gens = new Dictionary<string, string>();  // named generator id -> pattern
        public Dictionary<string, string> vars = new Dictionary<string, string>();  // variable name -> value
        public Random rnd = new Random();

        const string UPPER = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        const string LOWER = "abcdefghijklmnopqrstuvwxyz";
        const string DIGITS = "0123456789";


        // # Generate()

        /// <summary>
        /// Reads the pattern left to right: A, a, N and X give a random character of their set,
        /// {n} right after one repeats it to n in all, \c is c as it is, $name is a named
        /// generator's value or a variable's; any other character stands for itself.
        /// </summary>
        public string Generate(string pattern)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < pattern.Length)
            {
                char ch = pattern[i++];
                string set = ch == 'A' ? UPPER : ch == 'a' ? LOWER : ch == 'N' ? DIGITS : ch == 'X' ? UPPER + DIGITS : null;
                if (set != null)
                {
                    int n = 1;
                    int close = pattern.IndexOf('}', i);
                    if (i < pattern.Length && pattern[i] == '{' && close > i && int.TryParse(pattern.Substring(i + 1, close - i - 1), out n))
                    {
                        i = close + 1;
                    }
                    else
                    {
                        n = 1;
                    }
                    for (int k = 0; k < n; k++)
                    {
                        sb.Append(set[rnd.Next(set.Length)]);
                    }
                }
                else if (ch == '\\' && i < pattern.Length)
                {
                    sb.Append(pattern[i++]);
                }
                else if (ch == '$')
                {
                    int start = i;
                    while (i < pattern.Length && (char.IsLetterOrDigit(pattern[i]) || pattern[i] == '_'))
                    {
                        i++;
                    }
                    string name = pattern.Substring(start, i - start);
                    string value;
                    if (gens.TryGetValue(name, out value))
                    {
                        sb.Append(Generate(value));
                    }
                    else if (vars.TryGetValue(name, out value))
                    {
                        sb.Append(value);
                    }
                    else
                    {
                        sb.Append('$').Append(name);
                    }
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }
    }
}
