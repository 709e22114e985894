using System.Runtime.CompilerServices;

// Tests point LicenseStorage at a temporary file and LicenseServiceClient at the loopback stand-in.
[assembly: InternalsVisibleTo("LanleRel.Tests")]
