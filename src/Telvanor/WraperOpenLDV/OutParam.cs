/*
 * Carries one node's domain, subnet, node and key values. It also has device name, version and
 * data buffer fields, which callers fill directly and read back through the getters.
 */
using System;

namespace Telvanor.WraperOpenLDV
{
    public class OutParam
    {
        public string DomainId;
        public byte[] domainId;
        public int subnetId;
        public int nodeId;
        public int domainIdLength;
        public byte[] Key;
        public int type;
        public int version;
        public string DevName;
        public string DevVersion;
        public byte[] dataBuffer;

        public OutParam(byte[] domen, int domenLenght, int subnet, int node, byte[] key)
        {
            this.domainId = new byte[6];

            byte[] key_res;

            // Exactly 6 bytes are copied whatever domenLenght says, so domen must hold at least 6.
            // domenLenght is stored separately and tells how many of those bytes count.
            Array.Copy(domen, this.domainId, 6);

            this.domainIdLength = domenLenght;
            this.subnetId = subnet;
            this.nodeId = node;

            int lenKey = key.Length;
            // The key is copied into a new array of the same length, so later changes to the
            // caller's array do not reach Key.
            key_res = new byte[lenKey];
            this.Key = key_res;

            Array.Copy(key, key_res, lenKey);
        }

        public OutParam()
        {

        }

        public virtual string GetDeviveAndVersionName()
        {
            // Returns only DevVersion; DevName is not part of the result.
            return this.DevVersion;
        }

        public virtual byte[] GetDataBuffer()
        {
            return this.dataBuffer;
        }

        public virtual byte[] GetDomainId()
        {
            return this.domainId;
        }

        public virtual int GetDomainIdLength()
        {
            return this.domainIdLength;
        }

        public virtual int GetSubnetId()
        {
            return this.subnetId;
        }

        public virtual int GetNodeId()
        {
            return this.nodeId;
        }

        public virtual byte[] GetKey()
        {
            return this.Key;
        }
    }
}
