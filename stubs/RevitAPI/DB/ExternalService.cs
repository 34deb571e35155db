// Stand-in for Revit's API (Autodesk.Revit.DB.ExternalService: ExternalServiceRegistry, MultiServerService): Revit is a host
// program and is not rebuilt here. The registry records the servers added and made active; nothing calls them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        public ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is ExternalServiceId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    public abstract class ExternalService
    {
        protected readonly Dictionary<Guid, IExternalServer> Servers = new Dictionary<Guid, IExternalServer>();
        internal ExternalService(ExternalServiceId id) { ServiceId = id; }
        public ExternalServiceId ServiceId { get; }
        public int NumberOfServers => Servers.Count;
        public void AddServer(IExternalServer server)
        {
            if (server == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("server");
            if (Servers.ContainsKey(server.GetServerId())) throw new Autodesk.Revit.Exceptions.ArgumentException("A server with this id is already registered.");
            Servers[server.GetServerId()] = server;
        }
        public IExternalServer GetServer(Guid serverId) => Servers.TryGetValue(serverId, out var s) ? s : null;
        public IList<Guid> GetRegisteredServerIds() => Servers.Keys.ToList();
    }

    public class MultiServerService : ExternalService
    {
        private List<Guid> _active = new List<Guid>();
        internal MultiServerService(ExternalServiceId id) : base(id) { }
        public IList<Guid> GetActiveServerIds() => _active.ToList();
        public void SetActiveServers(IList<Guid> serverIds)
        {
            if (serverIds.Any(g => !Servers.ContainsKey(g))) throw new Autodesk.Revit.Exceptions.ArgumentException("A server is not registered.");
            _active = serverIds.ToList();
        }
        public bool IsServerActive(Guid serverId) => _active.Contains(serverId);
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<ExternalServiceId, ExternalService> Services = new Dictionary<ExternalServiceId, ExternalService>();

        /// <summary>The host's services; the DirectContext3D one takes several active servers.</summary>
        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            if (!Services.TryGetValue(serviceId, out var s))
                Services[serviceId] = s = new MultiServerService(serviceId);
            return s;
        }
    }
}

namespace Autodesk.Revit.DB.ExternalService.ExternalServices
{
    public static class BuiltInExternalServices
    {
        public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("a7c8c2b0-13a5-4e33-9c6a-0f4f2b6e3d01"));
    }
}
