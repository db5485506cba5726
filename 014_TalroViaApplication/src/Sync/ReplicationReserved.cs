namespace TalroVia.Application.Sync;
