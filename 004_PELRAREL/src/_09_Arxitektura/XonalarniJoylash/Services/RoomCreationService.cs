using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace PelraRel._09_Arxitektura.XonalarniJoylash.Services
{
    public static class RoomCreationService
    {
        /// <summary>
        /// PlanTopology.Circuits'дан Room'ланмаган ёпиқ контурларни топиб, ҳар бирида
        /// Room яратади ва яратилган Room'лар рўйхатини қайтаради.
        /// </summary>
        public static List<Room> CreateRoomsInEmptyCircuits(Document doc, Level level, Phase phase)
        {
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            if (level == null)
            {
                throw new ArgumentNullException(nameof(level));
            }

            if (phase == null)
            {
                throw new InvalidOperationException("Қават учун Phase топилмади.");
            }

            var created = new List<Room>();

            // The topology is read once and a room is placed in each circuit it lists without one,
            // so a circuit that still reports no room after its room is placed is not picked again.
            PlanTopology topology = doc.get_PlanTopology(level, phase);
            if (topology == null)
            {
                return created;
            }

            foreach (PlanCircuit circuit in topology.Circuits)
            {
                // Room'ланмаган ҳар бир контурда битта Room яратилади.
                if (circuit == null || circuit.IsRoomLocated)
                {
                    continue;
                }

                Room room = doc.Create.NewRoom(null, circuit);
                if (room == null)
                {
                    throw new InvalidOperationException("Revit ёпиқ контурда Room ярата олмади. Room Bounding ва контурларни текширинг.");
                }

                created.Add(room);
            }

            return created;
        }
    }
}
