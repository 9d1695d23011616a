/*
 * Builds a domain/subnet/node address for the adapter. The domain is copied into DomenID, and its
 * length is stored with it. ShortDomenAddres is taken from the first domain byte.
 */
using Core;

namespace BaseAdapter.Address
{
    public class ComAddress : IAddres
    {
        public ComAddress() 
        { }

        public ComAddress(byte[] domain, byte subnet, byte node)
        {
            var len = domain.Length;
            // defdom stays true only while every copied byte is 0xFF, or when the domain is empty.
            bool defdom = len <= 6;
            if (len <= 6)
            {
                for (int i = 0; i < domain.Length; i++)
                {
                    domenID[i] = domain[i];
                    if (domain[i] != 0xFF)
                        defdom = false;
                }
            }
            // For example, {0xFF, 0xFF} stores length 0 and {0x12} stores length 1. A domain
            // longer than 6 bytes copies nothing but still stores its length.
            domenLenght = len;
            if (defdom)
                domenLenght = 0;
            shortDomenAddres = domenID[0];
            segmentAddres = subnet;
            nodeAddres = node;
        }

        public ComAddress(byte[] domain, byte len, byte subnet, byte node)
        {
            // Unlike the constructor above, the given length is stored as is, with no check for
            // 0xFF bytes.
            if (len <= 6)
            {
                for (int i = 0; i < domain.Length; i++)
                    domenID[i] = domain[i];
            }
            domenLenght = len;
            shortDomenAddres = domenID[0];
            segmentAddres = subnet;
            nodeAddres = node;
        }

        public byte[] GetDomain()
        {
            return domenID;
        }

        public override string Type()
        {
            return "Com";
        }
    }
}
