using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TalroVia.Application.Tests.Net10")]
