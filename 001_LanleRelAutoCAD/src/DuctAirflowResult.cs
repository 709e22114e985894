/*
 * Holds airflow values keyed by ObjectId. An id missing from the map and an id stored with a null
 * value both return null.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace LanleRel.AutoCAD
{
    internal sealed class DuctAirflowResult
    {
        private readonly IReadOnlyDictionary<ObjectId, double?> flows;

        public DuctAirflowResult(IReadOnlyDictionary<ObjectId, double?> flows)
        {
            this.flows = flows;
        }

        public double? GetFlow(ObjectId objectId)
        {
            double? value;
            return flows.TryGetValue(objectId, out value) ? value : null;
        }
    }
}
