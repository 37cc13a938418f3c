/*
 * Derives two subdirectory paths under a data directory. Each property recombines the path through
 * Path.Combine every time it is read, so nothing is cached.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.AccessControl;
using Galvotec.Pos.Server.Infrastructure;
using Microsoft.Extensions.Options;

namespace Galvotec.Pos.Server.Health;

public sealed record HealthPaths(string DataDirectory)
{
    public string HealthDirectory => Path.Combine(DataDirectory, aua.ezu.Wx());
    public string LogsDirectory => Path.Combine(DataDirectory, aua.ezu.nD());
}
