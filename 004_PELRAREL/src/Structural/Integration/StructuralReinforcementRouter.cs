/*
 * Sends each designed member to the first registered bridge that handles its kind, and returns one
 * result per member in input order. A kind that no bridge handles gives a NOT_IMPLEMENTED result,
 * and a bridge exception gives an ERROR result, so one failing member never stops the rest.
 */
using System;
using System.Collections.Generic;
using PELRAREL.Structural.Core;

namespace PELRAREL.Structural.Integration
{
    /// <summary>
    /// Id, kind label, status word and message for one routed member.
    /// </summary>
    public sealed class StructuralReinforcementRouteResult
    {
        public int RevitElementId { get; set; }
        public string Kind { get; set; } = "";
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public sealed class StructuralReinforcementRouter
    {
        private readonly IReadOnlyList<IStructuralHostReinforcementBridge> _bridges;
        public StructuralReinforcementRouter(IReadOnlyList<IStructuralHostReinforcementBridge> bridges)
        {
            _bridges = bridges ?? throw new ArgumentNullException(nameof(bridges));
        }

        public IReadOnlyList<StructuralReinforcementRouteResult> Generate(IReadOnlyList<FrameRcMemberDesignResult> demands)
        {
            var res = new List<StructuralReinforcementRouteResult>();
            foreach (var d in demands)
            {
                IStructuralHostReinforcementBridge? bridge = null;
                // The order of the list matters: the first non-null bridge whose CanHandle accepts
                // the kind wins, and later ones are not asked.
                foreach (var b in _bridges)
                    if (b != null && b.CanHandle(d.Kind)) { bridge = b; break; }

                if (bridge == null)
                {
                    res.Add(new StructuralReinforcementRouteResult
                    {
                        RevitElementId = d.RevitElementId,
                        Kind = d.Kind.ToString(),
                        Status = "NOT_IMPLEMENTED",
                        Message = "Бу host учун BelmeZa bridge ҳали уланмаган."
                    });
                    continue;
                }

                // The exception message becomes the result message; the loop goes on to the next
                // demand.
                try { res.Add(bridge.Generate(d)); }
                catch (Exception ex)
                {
                    res.Add(new StructuralReinforcementRouteResult
                    {
                        RevitElementId = d.RevitElementId,
                        Kind = d.Kind.ToString(),
                        Status = "ERROR",
                        Message = ex.Message
                    });
                }
            }
            return res;
        }
    }
}
