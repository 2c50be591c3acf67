using System;
using System.Collections.Generic;
using MelvoVo.PluginCore.Api;

namespace LormeTor.UI;

/// <summary>
/// What the form is asking for, held as plain data: scalar values and input
/// images, each keyed by field name.
/// </summary>
internal sealed class FormSnapshot
{
    /// <summary>Keyed by field name.</summary>
    public Dictionary<string, object> Scalars { get; } = new(StringComparer.Ordinal);

    /// <summary>Keyed by field name.</summary>
    public Dictionary<string, List<InputImage>> Images { get; } = new(StringComparer.Ordinal);
}
