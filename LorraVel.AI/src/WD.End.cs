/*
 * Gives an empty insertion point at the start of an empty last paragraph, appending that paragraph
 * when needed.
 */
namespace LorraVel.AI
{
    internal static partial class WD
    {
        private static dynamic End(dynamic doc)
        {
            var paragraph = doc.Paragraphs.Last;
            if (Text(paragraph.Range).Length > 0)
            {
                doc.Content.InsertParagraphAfter();
                paragraph = doc.Paragraphs.Last;
            }
            // Start and end match, so the range is empty.
            return doc.Range((int)paragraph.Range.Start, (int)paragraph.Range.Start);
        }
    }
}
