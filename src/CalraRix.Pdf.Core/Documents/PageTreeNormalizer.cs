using CalraRix.Pdf.Core.Cos;

namespace CalraRix.Pdf.Core.Documents;

/// <summary>
/// These are the four attributes a page inherits from its ancestors in the tree when it doesn't set
/// them itself.
/// </summary>
internal sealed class InheritedPageAttributes
{
    public PdfObject? MediaBox { get; init; }
    public PdfObject? CropBox { get; init; }
    public PdfObject? Resources { get; init; }
    public PdfObject? Rotate { get; init; }

    /// <summary>A node's own attributes win over what it inherited.</summary>
    public InheritedPageAttributes MergedWith(PdfDictionary node) => new()
    {
        MediaBox = node.Get(PdfName.MediaBox) ?? MediaBox,
        CropBox = node.Get(PdfName.CropBox) ?? CropBox,
        Resources = node.Get(PdfName.Resources) ?? Resources,
        Rotate = node.Get(PdfName.Rotate) ?? Rotate,
    };
}

internal readonly record struct PageTreeEntry(
    PdfReference Reference, PdfDictionary Page, InheritedPageAttributes Inherited);

internal sealed record PageTreeView(
    PdfReference RootReference,
    PdfDictionary RootNode,
    IReadOnlyList<PageTreeEntry> Pages,
    IReadOnlyList<int> IntermediateNumbers);

/// <summary>
/// A PDF may express its page list as a multi-level /Pages tree. Page counters walk its
/// /Kids recursively and are not bounded by the declared /Count, so a crafted file with a
/// cyclic or deeply nested tree would recurse forever — and that is an uncatchable stack
/// overflow. This module reads the tree defensively and can collapse it to a flat list.
/// </summary>
internal static class PageTreeNormalizer
{
    /// <summary>
    /// A node already seen is skipped, so a cycle degrades gracefully rather than failing or
    /// overflowing the stack.
    /// </summary>
    public static PageTreeView Read(PdfDocument document)
    {
        if (document.Resolve(document.Root) is not PdfDictionary catalog)
            throw new PdfFormatException("Document has no catalog", 0);
        if (catalog.Get(PdfName.Pages) is not PdfReference rootReference)
            throw new PdfFormatException("Unsupported page tree: /Pages is not an indirect reference", 0);
        if (document.Resolve(rootReference) is not PdfDictionary rootNode)
            throw new PdfFormatException("Document has no page tree", 0);

        var pages = new List<PageTreeEntry>();
        var intermediates = new List<int>();
        // The traversal uses an explicit stack, so nesting depth costs heap memory rather than
        // call frames.
        Walk(document, rootReference, new InheritedPageAttributes(), rootReference, pages, intermediates, []);

        // A reference listed under two parents is recorded twice, so duplicates are dropped here.
        var intermediateNumbers = intermediates.Distinct().ToList();
        return new PageTreeView(rootReference, rootNode, pages, intermediateNumbers);
    }

    /// <summary>
    /// Rewires the document so its /Root is a flat one-level tree: every page becomes /Kids of
    /// the root with /Parent pointing at it, the leaf attributes Keen relocates (/MediaBox,
    /// /CropBox, /Resources, /Rotate) are pushed down onto each page so flattening changes no
    /// visible resolution, and the intermediate /Type /Pages nodes leave the xref table.
    ///
    /// A walker then sees the same cycle-free tree, regardless of how badly the original was wired.
    /// </summary>
    public static (PdfReference Root, PdfDictionary RootNode, PdfArray Kids) Flatten(PdfDocument document)
    {
        var tree = Read(document);
        // The value is -1 when there is no root reference, and no object number can match it.
        var catalogNumber = document.Root?.ObjectNumber ?? -1;
        // A cycle through the root itself means one of the pages is the document; refuse rather
        // than publish a root that contains its own ancestor.
        if (tree.Pages.Any(page =>
                page.Reference.ObjectNumber == catalogNumber ||
                page.Reference.ObjectNumber == tree.RootReference.ObjectNumber))
            throw new PdfFormatException("This file's page tree lists the document itself as one of its pages, so it is damaged", 0);

        foreach (var (reference, page, inherited) in tree.Pages)
        {
            PushDown(page, PdfName.MediaBox, inherited.MediaBox);
            PushDown(page, PdfName.CropBox, inherited.CropBox);
            PushDown(page, PdfName.Resources, inherited.Resources);
            PushDown(page, PdfName.Rotate, inherited.Rotate);
            // Parent is set after the push-down, so the inherited values are copied before any
            // link is rewritten.
            page.Set(PdfName.Parent, tree.RootReference);
        }

        // Flatten the same node Read found via /Pages, not whatever document.Root returns now.
        tree.RootNode.Remove(PdfName.MediaBox);
        tree.RootNode.Remove(PdfName.CropBox);
        tree.RootNode.Remove(PdfName.Resources);
        tree.RootNode.Remove(PdfName.Rotate);
        // Page order is the depth-first, left-to-right order produced by Walk.
        var kids = new PdfArray(tree.Pages.Select(page => page.Reference));
        tree.RootNode.Set(PdfName.Kids, kids);
        // The count comes from the pages actually found, not from any declared /Count.
        tree.RootNode.Set(PdfName.Count, new PdfInteger(tree.Pages.Count));

        // Remove only after every page is rewired.
        foreach (var intermediate in tree.IntermediateNumbers)
        {
            // The root node is kept, because it becomes the single flat parent of every page.
            if (intermediate != tree.RootReference.ObjectNumber)
                document.RemoveObject(intermediate);
        }

        // When the pages no longer read back as before, the tree is damaged and there is nothing
        // honest to publish, so refuse rather than hand back a file whose pages have vanished.
        bool preserved;
        try
        {
            // This second read goes through the rewired tree, so it checks the result the caller
            // will actually see.
            var after = Read(document);
            preserved = after.Pages.Select(page => page.Reference.ObjectNumber)
                .SequenceEqual(tree.Pages.Select(page => page.Reference.ObjectNumber));
        }
        catch (PdfFormatException)
        {
            // If the rewired tree can no longer be read, it is treated the same as a changed page
            // list.
            preserved = false;
        }
        if (!preserved)
            throw new PdfFormatException("This file's page tree is damaged in a way Keen cannot put right", 0);

        return (tree.RootReference, tree.RootNode, kids);
    }

    private static void Walk(
        PdfDocument document,
        PdfObject? rootNode,
        InheritedPageAttributes rootInherited,
        PdfReference rootReference,
        List<PageTreeEntry> pages,
        List<int> intermediates,
        HashSet<int> visited)
    {
        var stack = new Stack<(PdfObject? Node, InheritedPageAttributes Inherited)>();
        stack.Push((rootNode, rootInherited));

        while (stack.Count > 0)
        {
            var (node, inherited) = stack.Pop();

            // Null, unresolvable and non-dictionary kids are skipped silently.
            if (document.Resolve(node) is not PdfDictionary dictionary)
                continue;

            // Only indirect nodes can repeat in a cycle; an inline one is its own occurrence.
            if (node is PdfReference reference && !visited.Add(reference.ObjectNumber))
                continue;

            var kids = document.Resolve(dictionary.Get(PdfName.Kids)) as PdfArray;
            // Here /Type is only informative; a node without a /Kids array still falls through to
            // the leaf branch.
            var isIntermediate = dictionary.Get(PdfName.Type) is PdfName { Value: "Pages" } || kids is not null;

            // A node that carries /Kids is an intermediate even when it forgot to say so.
            if (isIntermediate && kids is not null)
            {
                // The merge happens once per node, and the result is shared by all of its kids.
                var childInherited = inherited.MergedWith(dictionary);
                // The root is left out, so the flattening step never deletes the node it rewires.
                if (node is PdfReference intermediateReference && intermediateReference.ObjectNumber != rootReference.ObjectNumber)
                    intermediates.Add(intermediateReference.ObjectNumber);

                // Reverse order so the leftmost kid is visited first.
                for (var i = kids.Items.Count - 1; i >= 0; i--)
                    stack.Push((kids.Items[i], childInherited));
            }
            else
            {
                // The document node must never be listed as one of its own pages.
                if (node is PdfReference leafReference && leafReference.ObjectNumber != rootReference.ObjectNumber)
                    pages.Add(new PageTreeEntry(leafReference, dictionary, inherited));
            }
        }
    }

    private static void PushDown(PdfDictionary page, PdfName key, PdfObject? inheritedValue)
    {
        // A value the page sets itself, even an explicit null object, is never overwritten.
        if (inheritedValue is not null && !page.ContainsKey(key))
            page.Set(key, inheritedValue);
    }
}
