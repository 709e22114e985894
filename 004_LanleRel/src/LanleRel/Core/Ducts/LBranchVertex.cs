/*
 * Holds one branch path point and its bulge value, which is zero by default.
 */
using LanleRel.Core.Geometry;
namespace LanleRel.Core.Ducts;
public sealed record LBranchVertex(Point3 Point,double Bulge=0);
