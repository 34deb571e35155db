/*
 * Analyses a building plane by plane. For each plane, the injected factory builds a 2D frame model
 * and StructuralModelQa checks it; only a model the QA report marks solvable goes to
 * Frame2DSolver. Solved member end forces become an envelope, which FrameRcDesignService turns
 * into RC requirements using the factory's member map. One result per plane is returned, in input
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELRAREL.Structural.FEM;
using PELRAREL.Structural.QA;
using PELRAREL.Structural.RevitAdapter;
namespace PELRAREL.Structural.Core
{
    public sealed class PlaneAnalysisResult
    {
        public string PlaneKey { get; set; }="";
        public FramePlaneKind PlaneKind { get; set; }
        public StructuralModelQaReport Qa { get; set; } = null!;
        public FrameAnalysisResult2D? Analysis { get; set; }
        public FrameEnvelopeResult2D? Envelope { get; set; }
        public IReadOnlyList<FrameRcMemberDesignResult> RcResults { get; set; } = Array.Empty<FrameRcMemberDesignResult>();
    }
    public sealed class PlaneByPlaneAnalysisOrchestrator
    {
        private readonly IFramePlaneModelFactory _factory;
        public PlaneByPlaneAnalysisOrchestrator(IFramePlaneModelFactory factory){_factory=factory??throw new ArgumentNullException(nameof(factory));}
        public IReadOnlyList<PlaneAnalysisResult> Run(IReadOnlyList<FramePlaneGroup> planes,FrameRcDesignSettings rcSettings)
        {
            var results=new List<PlaneAnalysisResult>();
            foreach(var plane in planes)
            {
                var model=_factory.Build(plane); var qa=StructuralModelQa.Check(model);
                var item=new PlaneAnalysisResult{PlaneKey=plane.Key,PlaneKind=plane.Kind,Qa=qa};
                // An unsolvable plane keeps only its QA report; Analysis and Envelope stay null
                // and RcResults stays empty.
                if(!qa.CanSolve) { results.Add(item); continue; }
                var analysis=new Frame2DSolver().Solve(model);
                var env=new FrameEnvelopeResult2D();
                // Each envelope value is the larger absolute value of the member's two end forces,
                // labelled with the single case "Current".
                foreach(var m in analysis.Members) env.Members.Add(new MemberEnvelope2D{MemberId=m.MemberId,NAbsMaxKN=Math.Max(Math.Abs(m.N1KN),Math.Abs(m.N2KN)),VAbsMaxKN=Math.Max(Math.Abs(m.V1KN),Math.Abs(m.V2KN)),MAbsMaxKNm=Math.Max(Math.Abs(m.M1KNm),Math.Abs(m.M2KNm)),GoverningCaseN="Current",GoverningCaseV="Current",GoverningCaseM="Current"});
                item.Analysis=analysis; item.Envelope=env;
                // Null settings fall back to a default FrameRcDesignSettings.
                item.RcResults=new FrameRcDesignService().Design(env,_factory.GetMemberMap(plane),rcSettings??new FrameRcDesignSettings());
                results.Add(item);
            }
            return results;
        }
    }
}
