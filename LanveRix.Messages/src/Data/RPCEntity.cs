/*
 * Carries one optional Entity after a presence flag taken from HasEntity, so a null entity costs
 * only the flag.
 */
using LanveRix.Data;
using LanveRix.RPC;
namespace LanveRix.Messages.Data
{
    [RPCID(103)]
    public sealed class RPCEntity : RPCMessage
    {
        public Entity Entity;
        public RPCEntity()
            : base()
        {
        }

        public RPCEntity(Entity entity)
        {
            Entity = entity;
        }

        public bool HasEntity
        {
            get { return this.Entity != null; }
        }
        public sealed override void WriteData(RPCWriter w)
        {
            w.Write(this.HasEntity);
            if (this.HasEntity)
            {
                Entity.WriteData(w);
            }
        }

        public sealed override void ReadData(RPCReader r)
        {
            bool b = r.ReadBoolean();
            if (b)
            {
                // A new Entity is built only when the flag is set; otherwise Entity keeps whatever
                // value it held before ReadData.
                Entity = new Entity();
                Entity.ReadData(r);
            }
        }
    }
}
