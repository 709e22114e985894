/*
 * Validates duct cross-sections and works out which duct ends must change when a connected run is
 * resized. Create starts from the seed duct's two endpoints and does a breadth-first walk over
 * nodes in the same service whose touching end has the seed's size. Uniform straights and elbows
 * join the run and add their own endpoints to the queue. Transitions, branches and necks only have
 * the touching end marked. A touching branch outlet or any other kind of fitting aborts the plan.
 * Results are keyed by node id, so each node appears at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.Core.Geometry;
namespace LanleRel.Core.Ducts;

public sealed record DuctDimensions
{
    /// <summary>
    /// Private so that every instance comes from a factory that checks its sizes; rectangular sizes
    /// store diameter 0 and round ones store width and height 0.
    /// </summary>
    private DuctDimensions(DuctShape Shape, double Diameter, double Width, double Height, double Length) { this.Shape=Shape; this.Diameter=Diameter; this.Width=Width; this.Height=Height; this.Length=Length; }
    public DuctShape Shape { get; } public double Diameter { get; } public double Width { get; } public double Height { get; } public double Length { get; }
    /// <summary>
    /// For a 400 by 250 rectangular duct this gives 400; round and flexible ducts give their
    /// diameter.
    /// </summary>
    public double PrimarySize => Shape==DuctShape.Rectangular ? Math.Max(Width,Height) : Diameter;
    public static DuctDimensions Circular(double diameter,double length){Positive(diameter,nameof(diameter));Positive(length,nameof(length));return new(DuctShape.Circular,diameter,0,0,length);}
    public static DuctDimensions Flexible(double diameter,double length){Positive(diameter,nameof(diameter));Positive(length,nameof(length));return new(DuctShape.Flexible,diameter,0,0,length);}
    public static DuctDimensions Rectangular(double width,double height,double length){Positive(width,nameof(width));Positive(height,nameof(height));Positive(length,nameof(length));return new(DuctShape.Rectangular,0,width,height,length);}
    public static DuctDimensions Circular(double diameter)=>Circular(diameter,1.0);
    public static DuctDimensions Flexible(double diameter)=>Flexible(diameter,1.0);
    public static DuctDimensions Rectangular(double width,double height)=>Rectangular(width,height,1.0);
    /// <summary>
    /// Keeps the shape and cross-section but goes back through the factory, so a length of zero or
    /// less still throws.
    /// </summary>
    public DuctDimensions ToLength(double length)=>Shape==DuctShape.Circular?Circular(Diameter,length):Shape==DuctShape.Flexible?Flexible(Diameter,length):Rectangular(Width,Height,length);
    private static void Positive(double value,string name){ if(value <= 0) throw new ArgumentOutOfRangeException(name,value,"Value must be greater than zero.");}
}

public sealed record DuctResizeNode(string Id,string Service,string Kind,Point3 Start,Point3 End,DuctDimensions StartSize,DuctDimensions EndSize);
public sealed record DuctResizeChange(string Id,bool ChangeStart,bool ChangeEnd);
public static class DuctResizePlan
{
    public const double Tolerance=.001;
    /// <summary>
    /// Length is ignored, and each dimension may differ by up to 0.001, so 300 and 300.0005 match.
    /// Unused dimensions are zero on both sides, so they also match.
    /// </summary>
    public static bool SameSize(DuctDimensions a,DuctDimensions b)=>a.Shape==b.Shape&&Math.Abs(a.Diameter-b.Diameter)<=Tolerance&&Math.Abs(a.Width-b.Width)<=Tolerance&&Math.Abs(a.Height-b.Height)<=Tolerance;
    public static IReadOnlyList<DuctResizeChange> Create(IReadOnlyList<DuctResizeNode>nodes,string seedId)
    {
        // Throws if seedId is missing or appears more than once.
        var seed=nodes.Single(node=>node.Id==seedId);
        if(seed.Kind is not("Straight"or"Elbow")||seed.StartSize.Shape==DuctShape.Flexible||!SameSize(seed.StartSize,seed.EndSize))
            throw new InvalidOperationException("Select a rigid duct or elbow to change its dimensions.");
        var changes=new Dictionary<string,DuctResizeChange>();
        var queue=new Queue<Point3>();
        // Both seed ends change, and its endpoints start the search.
        changes.Add(seed.Id,new(seed.Id,true,true));queue.Enqueue(seed.Start);queue.Enqueue(seed.End);
        while(queue.Count>0){
            var point=queue.Dequeue();
            foreach(var node in nodes){
                if(!string.Equals(seed.Service,node.Service,StringComparison.OrdinalIgnoreCase))continue;
                // An end counts only when it lies on the point and has the seed's original size,
                // so parts already at another size are left alone.
                bool atStart=Near(point,node.Start)&&SameSize(seed.StartSize,node.StartSize);
                bool atEnd=Near(point,node.End)&&SameSize(seed.StartSize,node.EndSize);
                if(node.Kind=="BranchOutlet"&&atEnd) throw new InvalidOperationException("This run connects to a multi-outlet branch. Resize that fitting and its connection manually.");
                if(node.Kind=="BranchOutlet")continue;
                // Branches and necks are never walked through; only their end is flagged, and a
                // later visit overwrites the earlier flag.
                if(node.Kind is "Branch"or"Neck"){if(atEnd)changes[node.Id]=new(node.Id,false,true);continue;}
                if(!atStart&&!atEnd)continue;
                changes.TryGetValue(node.Id,out var existing);
                // Adding a duct only when it has no entry yet keeps it from being queued again, so
                // the walk ends on loops and never re-adds the seed.
                if(node.Kind is ("Straight"or"Elbow")&&SameSize(node.StartSize,node.EndSize)){if(existing==null){changes.Add(node.Id,new(node.Id,true,true));queue.Enqueue(node.Start);queue.Enqueue(node.End);}continue;}
                // Flags are merged with any earlier entry, so a transition reached from both sides
                // ends up changing both ends.
                if(node.Kind=="Transition")changes[node.Id]=new(node.Id,atStart||(existing?.ChangeStart??false),atEnd||(existing?.ChangeEnd??false));
                else throw new InvalidOperationException($"The connected {node.Kind} must be edited separately before resizing this run.");
            }
        }
        return changes.Values.ToArray();
    }
    /// <summary>
    /// Compares squared distance with 1e-6, which means the points are within 0.001 units of each
    /// other.
    /// </summary>
    private static bool Near(Point3 a,Point3 b)=>Math.Pow(a.X-b.X,2)+Math.Pow(a.Y-b.Y,2)+Math.Pow(a.Z-b.Z,2)<=1e-6;
}
public sealed record DuctRun(DuctDimensions Dimensions,Point3 Start,Point3 End,string SystemName);
