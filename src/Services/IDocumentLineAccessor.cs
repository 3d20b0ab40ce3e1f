/*
 * Reads a document by line and offset, and returns its full text and length.
 */
namespace Peltebex.ProofMate.Services;

public interface IDocumentLineAccessor
{
    int GetLineCount();
    int GetLineNumberByOffset(int offset);
    int GetLineOffset(int lineNumber);
    string GetLineText(int lineNumber);
    string GetDocumentText();
    int GetDocumentTextLength();
}
