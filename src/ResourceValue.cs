/*
 * Ties the shared resource-value base to this assembly's resources, so names resolve through the
 * lighting resource manager. The nested activator recreates instances of this type from a stored
 * name.
 */
using System;

namespace LorsaRa.Lighting
{
    public class ResourceValue<T> : LorsaRa.Common.Collections.ResourceValueBase<T>
    {
        public ResourceValue(string name)
            : base(name)
        {
        }

        protected override System.Resources.ResourceManager ResourceManager
        {
            get { return LorsaRa.Lighting.Properties.Resources.ResourceManager; }
        }

        public class Activator : LorsaRa.Common.Collections.ResourceValueBase<T>.Activator
        {
            protected override LorsaRa.Common.Collections.ResourceValueBase<T> DoCreateObject(string name)
            {
                return new ResourceValue<T>(name);
            }
        }
    }
}
