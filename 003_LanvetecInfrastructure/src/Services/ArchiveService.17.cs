using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Lanvetec.Core.AI;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Core.Configuration;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService : IArchiveService
{
}
