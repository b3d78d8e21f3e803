using System.Collections.Generic;
using UnityEngine;

namespace MarcosBodyshop.Api;

/// A garage building: one shop that can have any number of bays
public sealed class BodyshopGarage
{
    public string Id;
    public string Name;
    /// <summary>
    /// The list itself is readonly; bays may still be added to it.
    /// </summary>
    public readonly List<BodyshopBay> Bays = new();
}
