// Stand-in for SoftCircuits.HtmlMonkey, which NuGet does not serve here: only the members that the
// site adapters in DalbeNia/BooruClient call. HtmlAgilityPack parses the markup (HTML, and the XML
// bodies some sites answer with: it honours "<post ... />"), and matches the selectors once they
// are turned into XPath. Selectors: a tag name or "*", ".class" and "#id" parts, joined by the
// child (">") or descendant (" ") combinator; "," separates alternatives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Hap = HtmlAgilityPack;

namespace SoftCircuits.HtmlMonkey
{
    public class HtmlDocument
    {
        /// <summary>
        /// The top-level nodes of the document (declaration, comments, elements, text).
        /// </summary>
        public IEnumerable<HtmlNode> RootNodes { get; private set; }

        public static HtmlDocument FromHtml(string html)
        {
            var document = new Hap.HtmlDocument();
            document.LoadHtml(html ?? string.Empty);
            return new HtmlDocument { RootNodes = document.DocumentNode.ChildNodes.Select(HtmlNode.Wrap).ToList() };
        }
    }

    public class HtmlNode
    {
        internal Hap.HtmlNode Node { get; private set; }

        internal static HtmlNode Wrap(Hap.HtmlNode node)
            => node.NodeType == Hap.HtmlNodeType.Element ? new HtmlElementNode { Node = node } : new HtmlNode { Node = node };
    }

    public class HtmlElementNode : HtmlNode
    {
        public HtmlAttributeCollection Attributes => new HtmlAttributeCollection(Node);

        /// <summary>
        /// The text of this element and of all its descendants, with entities decoded.
        /// </summary>
        public string Text => Hap.HtmlEntity.DeEntitize(Node.InnerText);

        public string InnerHtml => Node.InnerHtml;

        /// <summary>
        /// The direct child nodes, text nodes included.
        /// </summary>
        public IReadOnlyList<HtmlNode> Children => Node.ChildNodes.Select(Wrap).ToList();
    }

    public class HtmlAttribute
    {
        /// <summary>
        /// The value as written in the markup (entities are not decoded).
        /// </summary>
        public string Value { get; internal set; }
    }

    public class HtmlAttributeCollection
    {
        private readonly Hap.HtmlNode node;

        internal HtmlAttributeCollection(Hap.HtmlNode node) => this.node = node;

        /// <summary>
        /// Attribute names match without regard to case.
        /// </summary>
        public bool TryGetValue(string name, out HtmlAttribute value)
        {
            var attribute = node.Attributes[name];
            value = attribute == null ? null : new HtmlAttribute { Value = attribute.Value };
            return value != null;
        }
    }

    public static class Selector
    {
        private static readonly Regex Compound = new Regex(@"^([A-Za-z0-9_\-]+|\*)?((?:[.#][A-Za-z0-9_\-]+)*)$");

        public static SelectorCollection ParseSelector(string selector)
            => new SelectorCollection(string.Join(" | ", selector.Split(',').Select(ToXPath)));

        private static string ToXPath(string selector)
        {
            var xpath = new StringBuilder();
            var axis = "descendant-or-self::";
            foreach (var part in Regex.Split(selector.Trim().Replace(">", " > "), @"\s+"))
            {
                if (part == ">")
                {
                    axis = "/";
                    continue;
                }

                var match = Compound.Match(part);
                if (!match.Success)
                    throw new FormatException($"Unsupported selector '{part}' in '{selector}'");

                xpath.Append(axis).Append(string.IsNullOrEmpty(match.Groups[1].Value) ? "*" : match.Groups[1].Value.ToLowerInvariant());
                foreach (Match item in Regex.Matches(match.Groups[2].Value, @"([.#])([A-Za-z0-9_\-]+)"))
                {
                    xpath.Append(item.Groups[1].Value == "#"
                        ? $"[@id='{item.Groups[2].Value}']"
                        : $"[contains(concat(' ', normalize-space(@class), ' '), ' {item.Groups[2].Value} ')]");
                }
                axis = "//";
            }
            return xpath.ToString();
        }
    }

    public class SelectorCollection
    {
        private readonly string xpath;

        internal SelectorCollection(string xpath) => this.xpath = xpath;

        /// <summary>
        /// The elements that match, among the given nodes and their descendants, in document
        /// order and each once.
        /// </summary>
        public IEnumerable<HtmlElementNode> Find(IEnumerable<HtmlNode> nodes)
            => nodes.SelectMany(node => node.Node.SelectNodes(xpath) ?? Enumerable.Empty<Hap.HtmlNode>())
                .Where(node => node.NodeType == Hap.HtmlNodeType.Element)
                .Distinct()
                .Select(node => (HtmlElementNode)HtmlNode.Wrap(node))
                .ToList();
    }
}
