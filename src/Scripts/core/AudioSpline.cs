/*
 * Finds the point nearest to a position on a polyline through the world positions of this object's
 * child transforms. Those points are captured once, at Start or on the first gizmo draw, so moving
 * the children later does not change the path. GetPositionOnSpline takes the vertex closest to the
 * position and projects it onto the one or two segments beside that vertex, keeping the closer
 * result. AudioSplineTracker eases its own position toward that point every frame.
 */
using System.Linq;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Core
{
    public class AudioSpline : MonoBehaviour
    {
        private Vector3[] splinePoints;
        private int pointCount;
        
        [SerializeField]
        private bool drawSpline;

        private void Start()
        {
            InitSplinePoints();
        }

        void InitSplinePoints()
        {
            // This object's own transform is excluded; the points keep GetComponentsInChildren
            // order, which includes grandchildren.
            splinePoints = GetComponentsInChildren<Transform>().Where(t => t.gameObject != gameObject).Select(t => t.position).ToArray();
            pointCount = splinePoints.Length;
        }

        private void OnDrawGizmos()
        {
            if (splinePoints == null)
            {
                InitSplinePoints();
            }
            
            if (pointCount > 1 && drawSpline)
            {
                for (int i = 0; i < pointCount - 1; i++)
                {
                    Debug.DrawLine(splinePoints[i], splinePoints[i + 1], Color.cyan);
                }
            }
        }

        /// <summary>
        /// Expects at least two points, since the end cases read the neighbouring vertex.
        /// </summary>
        public Vector3 GetPositionOnSpline(Transform avatarTransform)
        {
            Vector3 position = avatarTransform.position;
            int nearestPointIndex = GetClosestPoint(position);
            if (nearestPointIndex == 0)
            {
                return SplineSegment(splinePoints[0], splinePoints[1], position);
            }
            if (nearestPointIndex == pointCount - 1)
            {
                return SplineSegment(splinePoints[nearestPointIndex - 1], splinePoints[nearestPointIndex], position);
            }

            var nearest0 =
                SplineSegment(splinePoints[nearestPointIndex - 1], splinePoints[nearestPointIndex], position);
            var nearest1 =
                SplineSegment(splinePoints[nearestPointIndex + 1], splinePoints[nearestPointIndex], position);
            
            // On a tie the segment toward the earlier vertex wins.
            if (Vector3.Distance(position, nearest0) <= Vector3.Distance(position, nearest1))
            {
                return nearest0;
            }

            return nearest1;
        }

        int GetClosestPoint(Vector3 position)
        {
            int nearest = -1;
            float distance = float.PositiveInfinity;
            float d = 0;
            for (int i = 0; i < pointCount; i++)
            {
                d = (splinePoints[i] - position).sqrMagnitude;
                if (d < distance)
                {
                    distance = d;
                    nearest = i;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Clamps the projection to the segment. With v1=(0,0,0) and v2=(4,0,0), position (1,3,0)
        /// gives along=1 and returns (1,0,0); position (6,1,0) gives 36&gt;16 and returns v2.
        /// Comparing squares avoids a square root, which works because negative values were already
        /// handled.
        /// </summary>
        Vector3 SplineSegment(Vector3 v1, Vector3 v2, Vector3 position)
        {
            Vector3 toPosition = position - v1;
            Vector3 normalized = (v2 - v1).normalized;
            float alongSegment = Vector3.Dot(normalized, toPosition);
            if (alongSegment < 0f)
            {
                return v1;
            }
            if (alongSegment * alongSegment > (v2 - v1).sqrMagnitude)
            {
                return v2;
            }
            Vector3 rhs = normalized * alongSegment;
            return v1 + rhs;
        }
    }
}
