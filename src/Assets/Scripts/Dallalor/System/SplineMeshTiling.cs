/*
 * Defines kinds of list change and a generic handler delegate that receives a sender and typed
 * change arguments.
 */
using UnityEngine;

namespace SplineMesh {
	public enum ListChangeType { Add, Insert, Remove, clear }

	public delegate void ListChangeHandler<T2>(object sender, ListChangedEventArgs<T2> args);
}
