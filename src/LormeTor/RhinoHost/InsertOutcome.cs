/*
 * Immutable result of an insert attempt, built only through three factory methods so each case
 * fills a consistent set of fields: a count only on success, error text only on failure, and
 * neither on cancellation.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using Eto.Drawing;
using MelvoVo.PluginCore.Api;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;

namespace LormeTor.RhinoHost;

internal sealed class InsertOutcome
{
    private InsertOutcome(bool ok, bool cancelled, int objectCount, string? error)
    {
        Ok = ok;
        Cancelled = cancelled;
        ObjectCount = objectCount;
        Error = error;
    }

    public bool Ok { get; }
    public bool Cancelled { get; }
    public int ObjectCount { get; }
    public string? Error { get; }

    public static InsertOutcome Inserted(int objectCount) => new(true, false, objectCount, null);
    public static InsertOutcome Failed(string error) => new(false, false, 0, error);
    public static InsertOutcome Cancel() => new(false, true, 0, null);
}
