/*
 * Distinguishes placing something new from modifying something already placed.
 */
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using UnityEngine;
using UnityEngine.Events;

namespace Dallalor.Building
{
    public enum PlacerMode
    {
        New,
        Modify
    }
}
