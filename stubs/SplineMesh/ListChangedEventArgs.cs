// Stand-in for SplineMesh (not SplineMesh): the list change arguments that the game's SplineMesh fragment names.
using System;

namespace SplineMesh
{
    public class ListChangedEventArgs<T> : EventArgs { }
}
