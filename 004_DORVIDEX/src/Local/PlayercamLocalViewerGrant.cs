/*
 * An immutable record pairs a viewer URL with a grant string.
 */
using Microsoft.Win32;
using System.IO.Pipes;
using System.Security.Principal;
namespace DORVIDEX.Local;
public sealed record PlayercamLocalViewerGrant(string Url, string Grant);
