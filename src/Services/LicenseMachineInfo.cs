using MiteZo.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.Json;

namespace MiteZo.Services;

/// <summary>
/// One row of what the account says about a key's seats — the machine's name, when the
/// server last heard from it, and whether that machine is the one asking.
/// </summary>
public sealed record LicenseMachineInfo(string ComputerName, DateTimeOffset? LastSeenUtc, bool ThisMachine);
