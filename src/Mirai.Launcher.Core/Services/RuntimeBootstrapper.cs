/*
 * RuntimeBootstrapProgress carries a stage name with optional current and total counts.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using Mirai.Launcher.Core.Models;

namespace Mirai.Launcher.Core.Services;

public sealed record RuntimeBootstrapProgress(string Stage, int Current = 0, int Total = 0);
