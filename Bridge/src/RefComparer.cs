using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Compares two indices into objects with the type's own operators: -1 when less(a, b), 1 when
/// greater(a, b), else the indices' own order, so that the grade is stable.
/// </summary>
internal class RefComparer : IComparer<int>
{
	object[] objects;
	MethodInfo less, greater;

	internal RefComparer(object[] objects, MethodInfo less, MethodInfo greater)
	{
		this.objects = objects;
		this.less = less;
		this.greater = greater;
	}

	public int Compare(int a, int b)
	{
		object[] pair = { objects[a], objects[b] };
		return (bool)less.Invoke(null, pair) ? -1 : (bool)greater.Invoke(null, pair) ? 1 : a.CompareTo(b);
	}
}

internal enum QUALIFIER { _SIZE_, _TYPE_, _UNKNOWN_ }
