/*
 * Pairs a delta outcome with a prepared update, which stays null unless one is supplied.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Garvira.Desktop.Shared;

namespace Garvira.Launcher.Services;

public sealed record DeltaPreparation(DeltaOutcome Outcome, PreparedUpdate? Update = null);
