/*
 * Tests a ray against a triangle by solving for the hit's barycentric u and v and its ray
 * parameter t with cross and dot products.
 */
using Microsoft.Xna.Framework;

namespace Collision
{
    public static class Intersection
    {
        #region 交差判定
        #region 法線・レイ
        /// <summary>
        /// 法線と光線の交差判定
        /// </summary>
        /// <returns>交差しているならばtrue、していないならばfalse</returns>
        public static bool RayTriangleIntersect(
                                Ray   r,
                                // 三角形を構成する3頂点
                                Vector3 vert0, Vector3 vert1, Vector3 vert2,
                                // 交点までの距離
                                out float t)
        {
            t = 0.0f;
            Vector3 edge1, edge2, tvec, pvec, qvec;
            float det, invDet, u, v;

            /* 三角形の2辺edge1,edge2と法線pvecを求める */
            edge1 = vert1 - vert0;
            edge2 = vert2 - vert0;

            // 光線の方向が三角形の面とほぼ平行なら交差しない
            pvec = Vector3.Cross(r.Direction, edge2);
            det = Vector3.Dot(edge1, pvec);
            // Positive det is rejected as well as near-zero det, so only triangles whose vertex
            // order faces one way relative to the ray can be hit.
            if (det > -0.00001f) return false;
            invDet = 1.0f / det;

            // 光線の発射位置から三角形の頂点vert0へのベクトルtvec
            tvec = r.Position - vert0;

            // 交差判定、三角形とレイとの交点から三角形のu辺までの距離
            u = Vector3.Dot(tvec, pvec) * invDet;
            // The 0.001 margins let hits just outside an edge still count.
            if (u < -0.001f || u > 1.001f) return false;

            qvec = Vector3.Cross(tvec, edge1);

            // 交差判定、三角形とレイとの交点から三角形の底辺と高さで張られる平面vまでの距離
            v = Vector3.Dot(r.Direction, qvec) * invDet;
            if (v < -0.001f || u + v > 1.001f) return false;

            // t is in multiples of r.Direction; early returns leave it at 0, but a rejection on
            // the next check leaves it nonpositive.
            t = Vector3.Dot(edge2, qvec) * invDet;

            if (t <= 0) return false;

            return true;
        }
        #endregion
        #endregion
    }
}
