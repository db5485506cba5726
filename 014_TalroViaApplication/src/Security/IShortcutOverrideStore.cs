namespace TalroVia.Application.Security;
