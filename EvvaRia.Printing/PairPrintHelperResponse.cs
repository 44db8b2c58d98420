/*
 * Pairing result whose ToString returns fixed text, hiding every field including the credential.
 */
namespace EvvaRia.Printing;

public sealed record PairPrintHelperResponse(
    PrintBinding Binding,
    string OrganizationName,
    string WorkplaceName,
    PrintCredential Credential)
{
    public override string ToString() => "PairPrintHelperResponse [private]";
}
