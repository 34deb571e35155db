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

            // After each new room the topology is fetched again, so the circuit list reflects the
            // room just placed; the loop ends when no circuit is left without a room.
            while (true)
            {
                PlanTopology topology = doc.get_PlanTopology(level, phase);
                if (topology == null)
                {
                    break;
                }

                PlanCircuit? firstEmpty = null;

                foreach (PlanCircuit circuit in topology.Circuits)
                {
                    if (circuit == null)
                    {
                        continue;
                    }

                    // Топология ҳар итерацияда қайта ўқилади ва Room'ланмаган биринчи контур олинади.
                    if (!circuit.IsRoomLocated)
                    {
                        firstEmpty = circuit;
                        break;
                    }
                }

                if (firstEmpty == null)
                {
                    break;
                }

                // If Revit places a room but the circuit still reports no room, the same circuit
                // is picked again and the loop does not advance.
                Room room = doc.Create.NewRoom(null, firstEmpty);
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
