/*
 * Tests whether a point lies inside a quadrilateral given as four corners in order, by checking
 * which side of each edge the point falls on.
 */
using UnityEngine;
public static class MathfE{
	public static bool IsPointInRect(Vector2 point,Vector2[] rect)
	{
		if(rect == null || rect.Length != 4)
		{
			return false;
		}
		Vector2 A = rect[0];
		Vector2 B = rect[1];
		Vector2 C = rect[2];
		Vector2 D = rect[3];
		float ABC = (B.x- A.x)*(point.y-A.y)-(B.y-A.y)*(point.x-A.x);
		float BCD = (C.x-B.x)*(point.y - B.y) - (C.y-B.y)*(point.x-B.x);
		float CDA = (D.x-C.x)*(point.y-C.y) - (D.y-C.y)*(point.x-C.x);
		float DAB = (A.x-D.x)*(point.y-D.y) - (A.y-D.y)*(point.x-D.x);
		// The point is inside or on an edge when all four cross products share a sign, so the
		// corners may be listed clockwise or counter-clockwise.
		if ((ABC >= 0 && BCD >= 0 && CDA >= 0 && DAB >= 0) || (ABC <= 0 && BCD <= 0 && CDA <= 0 && DAB <= 0))
		{
			return true;
		}  
		 
		return false;
	}
}
