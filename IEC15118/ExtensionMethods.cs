using System;
using System.IO;
using System.Net.Sockets;
using System.Xml.Linq;
// ReSharper disable once CheckNamespace

namespace Zenvibex.ObraNia.ChargingStation.IEC15118
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Reads the bytes from the stream until all bytes are read.
        /// </summary>
        /// <param name="networkStream"></param>
        /// <param name="buffer"></param>
        public static void ReadExactBytes(this NetworkStream networkStream, byte[] buffer)
        {
            // Network reads may return fewer bytes than asked, so reading loops until the whole
            // buffer is filled.
            int bytesRead = 0;
            int bytesLeft = buffer.Length;
            while (bytesRead < buffer.Length)     //Read from the stream until the buffer is full
            {
                bytesLeft = buffer.Length - bytesRead;
                int readBytes = networkStream.Read(buffer, bytesRead, bytesLeft);
                // A zero-byte read means the peer closed the connection; without this check the
                // loop would spin forever on a short message.
                if (readBytes == 0)
                    throw new EndOfStreamException("The connection was closed before all bytes were read.");
                bytesRead += readBytes;
            }
        }

        /// <summary>
        /// Unlike the uint, short and string variants, this one has no null-namespace branch, so ns
        /// must not be null.
        /// </summary>
        public static bool GetBoolChild(this XElement parent, XNamespace ns, string childName, bool defaultValue)
        {
            //get the child of the specified element
            XElement elem = parent.Element(ns + childName);
            if (elem == null) return defaultValue;      //if the child doesnt exist return default val

            // Convert.ToBoolean accepts only "True" or "False" in any case; "1" or "0" throws
            // FormatException.
            return Convert.ToBoolean(elem.Value);       //convert the element's value to specified datatype
        }

        public static uint GetUintChild(this XElement parent, XNamespace ns, string childName, uint defaultValue)
        {
            //get the child of the specified element
            XElement elem;
            // A null ns reads an unqualified child, matching elements serialized with the
            // Unqualified form.
            if (ns == null)
                elem = parent.Element(childName);
            else
                elem = parent.Element(ns + childName);
                
            if (elem == null) return defaultValue;      //if the child doesnt exist return default val

            // Throws FormatException on non-numeric text and OverflowException on negatives or
            // values above 4294967295.
            return Convert.ToUInt32(elem.Value);        //convert the element's value to specified datatype
        }

        /// <summary>
        /// Like GetBoolChild, ns must not be null here.
        /// </summary>
        public static SByte GetSbyteChild(this XElement parent, XNamespace ns, string childName, SByte defaultValue)
        {
            //get the child of the specified element
            XElement elem = parent.Element(ns + childName);
            if (elem == null) return defaultValue;      //if the child doesnt exist return default val

            // Values outside -128 to 127 throw OverflowException.
            return Convert.ToSByte(elem.Value);         //convert the element's value to specified datatype
        }

        public static Int16 GetShortChild(this XElement parent, XNamespace ns, string childName, Int16 defaultValue)
        {
            //get the child of the specified element
            XElement elem;
            if (ns == null)
                elem = parent.Element(childName);
            else
                elem = parent.Element(ns + childName);

            if (elem == null) return defaultValue;      //if the child doesnt exist return default val

            // Values outside -32768 to 32767 throw OverflowException.
            return Convert.ToInt16(elem.Value);         //convert the element's value to specified datatype
        }

        public static String GetStringChild(this XElement parent, XNamespace ns, string childName, string defaultValue)
        {
            //get the child of the specified element
            XElement elem;
            if (ns == null)
                elem = parent.Element(childName);
            else
                elem = parent.Element(ns + childName);
            // An element that exists but is empty returns an empty string, not the default.
            if (elem == null) return defaultValue;      //if the child doesnt exist return default val

            return elem.Value;                          //return value
        }
    }
}
