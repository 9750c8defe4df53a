// Part of the mustache-sharp stand-in: renders a compiled template against an object. Keys are looked up
// as dotted paths of public properties, fields or dictionary entries, in the innermost scope first; a key
// found nowhere raises KeyNotFound, whose handler may give a substitute, else KeyNotFoundException is thrown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Mustache
{
    /// <summary>
    /// Render feeds the parts of the root block's first branch a shared scope list that starts with
    /// the source object; #with and #each push the resolved value, or each item in turn, and pop it
    /// after their parts, so keys inside them see it first and "this" yields it. #if renders the
    /// first branch whose key passes IsTrue, or a keyless else branch. #each skips a value that is
    /// a string or not enumerable. KeyPart formats the value through a composite
    /// "{0,alignment:format}" string in the current culture.
    /// </summary>
    public sealed class Generator
    {
        private readonly Block _root;

        internal Generator(Block root)
        {
            _root = root;
        }

        public event EventHandler<KeyNotFoundEventArgs> KeyNotFound;

        public string Render(object source)
        {
            var output = new StringBuilder();
            var scopes = new List<object> { source };
            foreach (var part in _root.Branches[0].Parts)
                part.Render(this, scopes, output);
            return output.ToString();
        }

        internal object Resolve(List<object> scopes, string key)
        {
            if (key == "this")
                return scopes[scopes.Count - 1];

            var members = key.Split('.');
            string missingMember = members[0];
            for (int scope = scopes.Count - 1; scope >= 0; scope--)
            {
                if (!TryGetMember(scopes[scope], members[0], out var value))
                    continue;
                for (int i = 1; i < members.Length; i++)
                {
                    if (!TryGetMember(value, members[i], out value))
                        return Missing(key, members[i]);
                }
                return value;
            }
            return Missing(key, missingMember);
        }

        private object Missing(string key, string missingMember)
        {
            var args = new KeyNotFoundEventArgs(key, missingMember);
            KeyNotFound?.Invoke(this, args);
            if (!args.Handled)
                throw new KeyNotFoundException($"The key '{key}' could not be found (missing member '{missingMember}').");
            return args.Substitute;
        }

        private static bool TryGetMember(object source, string name, out object value)
        {
            value = null;
            if (source == null)
                return false;

            if (source is IDictionary<string, object> dictionary)
                return dictionary.TryGetValue(name, out value);
            if (source is IDictionary plain)
            {
                if (!plain.Contains(name))
                    return false;
                value = plain[name];
                return true;
            }

            var type = source.GetType();
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            if (property != null && property.GetIndexParameters().Length == 0 && property.CanRead)
            {
                value = property.GetValue(source, null);
                return true;
            }
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            if (field != null)
            {
                value = field.GetValue(source);
                return true;
            }
            return false;
        }

        internal static bool IsTrue(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return false;
                case bool flag:
                    return flag;
                case string text:
                    return text.Length > 0;
                case IEnumerable items:
                    return items.GetEnumerator().MoveNext();
                case IConvertible number when IsNumber(number):
                    return Convert.ToDecimal(number, CultureInfo.InvariantCulture) != 0m;
                default:
                    return true;
            }
        }

        private static bool IsNumber(IConvertible value)
        {
            var code = value.GetTypeCode();
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }
    }

    public sealed class KeyNotFoundEventArgs : EventArgs
    {
        public KeyNotFoundEventArgs(string key, string missingMember)
        {
            Key = key;
            MissingMember = missingMember;
        }

        public string Key { get; }
        public string MissingMember { get; }
        public bool Handled { get; set; }
        public object Substitute { get; set; }
    }

    internal abstract class Part
    {
        public abstract void Render(Generator generator, List<object> scopes, StringBuilder output);
    }

    internal sealed class TextPart : Part
    {
        private readonly string _text;

        public TextPart(string text)
        {
            _text = text;
        }

        public override void Render(Generator generator, List<object> scopes, StringBuilder output)
        {
            output.Append(_text);
        }
    }

    internal sealed class KeyPart : Part
    {
        private readonly string _key;
        private readonly string _alignment;
        private readonly string _format;

        public KeyPart(string key, string alignment, string format)
        {
            _key = key;
            _alignment = alignment;
            _format = format;
        }

        public override void Render(Generator generator, List<object> scopes, StringBuilder output)
        {
            var value = generator.Resolve(scopes, _key);
            var composite = "{0" + (string.IsNullOrEmpty(_alignment) ? "" : "," + _alignment)
                                 + (string.IsNullOrEmpty(_format) ? "" : ":" + _format.Replace("{", "{{").Replace("}", "}}")) + "}";
            output.AppendFormat(CultureInfo.CurrentCulture, composite, value);
        }
    }

    /// <summary>#if (with its #elif/#else branches), #each, #with, or the whole template.</summary>
    internal sealed class Block : Part
    {
        public sealed class Branch
        {
            public string Key;
            public readonly List<Part> Parts = new List<Part>();
        }

        public readonly string Tag;
        public readonly List<Branch> Branches = new List<Branch>();

        public Block(string tag, string key)
        {
            Tag = tag;
            Branches.Add(new Branch { Key = key });
        }

        public bool HasElse => Branches.Count > 1 && Branches[Branches.Count - 1].Key == null;

        public List<Part> Current => Branches[Branches.Count - 1].Parts;

        public void AddBranch(string key)
        {
            Branches.Add(new Branch { Key = key });
        }

        public override void Render(Generator generator, List<object> scopes, StringBuilder output)
        {
            switch (Tag)
            {
                case "#if":
                    foreach (var branch in Branches)
                    {
                        if (branch.Key != null && !Generator.IsTrue(generator.Resolve(scopes, branch.Key)))
                            continue;
                        RenderParts(branch.Parts, generator, scopes, output);
                        return;
                    }
                    return;
                case "#with":
                    scopes.Add(generator.Resolve(scopes, Branches[0].Key));
                    RenderParts(Branches[0].Parts, generator, scopes, output);
                    scopes.RemoveAt(scopes.Count - 1);
                    return;
                case "#each":
                    if (!(generator.Resolve(scopes, Branches[0].Key) is IEnumerable items) || items is string)
                        return;
                    foreach (var item in items)
                    {
                        scopes.Add(item);
                        RenderParts(Branches[0].Parts, generator, scopes, output);
                        scopes.RemoveAt(scopes.Count - 1);
                    }
                    return;
            }
        }

        private static void RenderParts(List<Part> parts, Generator generator, List<object> scopes, StringBuilder output)
        {
            foreach (var part in parts)
                part.Render(generator, scopes, output);
        }
    }
}
