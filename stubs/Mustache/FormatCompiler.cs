// Stand-in for the mustache-sharp package (namespace Mustache), which no registry serves.
// Only the members the callers use: FormatCompiler.Compile/PlaceholderFound, Generator.Render/KeyNotFound.
// Tags: {{key}}, {{key,alignment:format}} (dotted paths, "this"), {{#if key}}/{{#elif key}}/{{#else}}/{{/if}},
// {{#each key}}/{{/each}}, {{#with key}}/{{/with}} and {{#! comment}}. A block tag alone on its line takes
// the line with it. Text is not escaped. A malformed template raises FormatException.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Mustache
{
    public sealed class FormatCompiler
    {
        private static readonly Regex TagRegex = new Regex(@"\{\{(?<body>.*?)\}\}", RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex PlaceholderRegex = new Regex(
            @"^\s*(?<key>this|@?[\p{L}_][\p{L}\p{N}_]*(\.[\p{L}_][\p{L}\p{N}_]*)*)\s*(,\s*(?<alignment>[+-]?\d+)\s*)?(:(?<format>.*))?$",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Only #if, #elif, #else, #each and #with are known here; mustache-sharp also has #newline
        /// and lets callers add their own tags with RegisterTag, while in this stub any other tag
        /// raises FormatException.
        /// </summary>
        private static readonly Regex BlockRegex = new Regex(
            @"^\s*(?<tag>#if|#elif|#each|#with)\s+(?<key>this|@?[\p{L}_][\p{L}\p{N}_]*(\.[\p{L}_][\p{L}\p{N}_]*)*)\s*$|^\s*(?<tag>#else|/if|/each|/with)\s*$",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>Raised for every {{key}} placeholder met while compiling.</summary>
        public event EventHandler<PlaceholderFoundEventArgs> PlaceholderFound;

        public Generator Compile(string format)
        {
            if (format == null)
                throw new ArgumentNullException(nameof(format));

            var root = new Block(null, null);
            var open = new Stack<Block>();
            open.Push(root);
            int cursor = 0;

            foreach (Match match in TagRegex.Matches(format))
            {
                var body = match.Groups["body"].Value;
                int start = match.Index;
                int end = match.Index + match.Length;
                bool isComment = body.StartsWith("#!", StringComparison.Ordinal);
                var block = isComment ? null : BlockRegex.Match(body);

                if (isComment || block.Success)
                {
                    ExpandStandaloneLine(format, cursor, ref start, ref end);
                }

                if (start > cursor)
                    open.Peek().Current.Add(new TextPart(format.Substring(cursor, start - cursor)));
                cursor = end;

                if (isComment)
                    continue;

                if (!block.Success)
                {
                    var placeholder = PlaceholderRegex.Match(body);
                    if (!placeholder.Success)
                        throw new FormatException($"Unknown tag {{{{{body}}}}} at position {match.Index}.");
                    var key = placeholder.Groups["key"].Value;
                    var alignment = placeholder.Groups["alignment"].Value;
                    var formatting = placeholder.Groups["format"].Value;
                    PlaceholderFound?.Invoke(this, new PlaceholderFoundEventArgs(key, alignment, formatting));
                    open.Peek().Current.Add(new KeyPart(key, alignment, formatting));
                    continue;
                }

                var tag = block.Groups["tag"].Value;
                var blockKey = block.Groups["key"].Value;
                switch (tag)
                {
                    case "#if":
                    case "#each":
                    case "#with":
                    {
                        var child = new Block(tag, blockKey);
                        open.Peek().Current.Add(child);
                        open.Push(child);
                        break;
                    }
                    case "#elif":
                    case "#else":
                        if (open.Peek().Tag != "#if" || open.Peek().HasElse)
                            throw new FormatException($"{{{{{tag}}}}} without a matching {{{{#if}}}} at position {match.Index}.");
                        open.Peek().AddBranch(tag == "#else" ? null : blockKey);
                        break;
                    default:
                        if (open.Peek().Tag != "#" + tag.Substring(1))
                            throw new FormatException($"{{{{{tag}}}}} without a matching opening tag at position {match.Index}.");
                        open.Pop();
                        break;
                }
            }

            if (open.Count > 1)
                throw new FormatException($"{{{{{open.Peek().Tag}}}}} is not closed.");
            if (cursor < format.Length)
                root.Current.Add(new TextPart(format.Substring(cursor)));

            return new Generator(root);
        }

        /// <summary>A block tag with nothing but blanks around it on its line takes the whole line.</summary>
        private static void ExpandStandaloneLine(string format, int cursor, ref int start, ref int end)
        {
            int lineStart = start;
            while (lineStart > cursor && (format[lineStart - 1] == ' ' || format[lineStart - 1] == '\t'))
                lineStart--;
            if (lineStart > 0 && format[lineStart - 1] != '\n')
                return;
            if (lineStart < cursor)
                return;

            int lineEnd = end;
            while (lineEnd < format.Length && (format[lineEnd] == ' ' || format[lineEnd] == '\t'))
                lineEnd++;
            if (lineEnd < format.Length && format[lineEnd] == '\r' && lineEnd + 1 < format.Length && format[lineEnd + 1] == '\n')
                lineEnd += 2;
            else if (lineEnd < format.Length && format[lineEnd] == '\n')
                lineEnd++;
            else if (lineEnd < format.Length)
                return;

            start = lineStart;
            end = lineEnd;
        }
    }

    public sealed class PlaceholderFoundEventArgs : EventArgs
    {
        public PlaceholderFoundEventArgs(string key, string alignment, string formatting)
        {
            Key = key;
            Alignment = alignment;
            Formatting = formatting;
        }

        public string Key { get; set; }
        public string Alignment { get; set; }
        public string Formatting { get; set; }
    }
}
