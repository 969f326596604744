/*
 * Loads a programming image from disk in one of two forms, chosen by extension in ParseFile, which
 * must be called after FileName is set. A ".tgz" file is read as raw bytes into InputData and
 * DataBuffer. An ".a37" file is read as text whose Motorola S-record S2 lines are split into
 * contiguous csA37Data segments, each holding its address range and bytes. ParseFile rebuilds both
 * lists on every call and returns 0 on success or -1 on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RenviDex.FileHandler
{
    /// <summary>
    /// One contiguous run of image bytes. end_address is exclusive and equals start_address plus
    /// the number of bytes in dataBuffer.
    /// </summary>
    class csA37Data
    {
        int _start_address;
        int _end_address;
        List<byte> _dataBuffer;

        public int start_address
        {
            get { return _start_address; }
            set { _start_address = value; }
        }

        public int end_address
        {
            get { return _end_address; }
            set { _end_address = value; }
        }

        public List<byte> dataBuffer
        {
            get { return _dataBuffer; }
            set { _dataBuffer = value; }
        }
    }

    class csFileHandler
    {
        string fileName = "";
        bool mode;
        System.IO.StreamReader a37file;
        List<csA37Data> A37Data;
        List<byte> dataBuffer;
        byte[] inputData;

        /// <summary>
        /// Counts only DataBuffer. After an ".a37" parse this is 0, because those bytes go into
        /// A37DataList instead.
        /// </summary>
        public long getSize
        {
            get
            {
                return dataBuffer.Count;
            }
        }

        public byte[] InputData
        {
            get { return inputData; }
            set { inputData = value; }
        }

        public List<byte> DataBuffer
        {
            get { return dataBuffer; }
            set { dataBuffer = value; }
        }

        public List<csA37Data> A37DataList
        {
            get { return A37Data; }
        }

        public bool Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// Reads the whole file in one call and appends it to dataBuffer. Any IO error is caught
        /// and gives -1.
        /// </summary>
        int ParseNormalFile()
        {
            int ret=-1;
            try
            {
                inputData = File.ReadAllBytes(fileName);
                dataBuffer.AddRange(inputData);
                ret = 0;

            }
            catch (Exception)
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// Parses the two hex characters at index, so "S214..." at index 2 gives 0x14. A line that
        /// is too short or not hex throws, and ParseA37File catches that.
        /// </summary>
        byte ReadXX(string str, int index)
        {
            string sWork = str.Remove(0, index);
            sWork = sWork.Remove(2);
            return Byte.Parse(sWork, System.Globalization.NumberStyles.AllowHexSpecifier);
        }
        /// <summary>
        /// Parses six hex characters as a 24-bit address.
        /// </summary>
        int Read3XX(string str, int index)
        {
            string sWork = str.Remove(0, index);
            sWork = sWork.Remove(6);
            return Int32.Parse(sWork, System.Globalization.NumberStyles.AllowHexSpecifier);
        }

        /// <summary>
        /// A first segment is preset at 0x200000, so records starting there join it. Each record
        /// whose address differs from the current segment's end opens a new segment. For example, a
        /// record with count 0x14 holds 20 - 4 = 16 data bytes (the 3 address bytes and the
        /// checksum are excluded), read from character 10 on. A record at 0x200000 ends at
        /// 0x200010; a record at 0x200010 then appends to it, while one at 0x200100 starts a new
        /// segment. The preset segment stays empty if no record begins at 0x200000.
        /// </summary>
        int ParseA37File()
        {
            int ret = -1;
            try
            {
                a37file = File.OpenText(fileName);
                string input = "";
                csA37Data readData = new csA37Data();
                readData.dataBuffer = new List<byte>();
                readData.start_address = 0x200000;
                readData.end_address = 0x200000;
                A37Data.Add(readData);
                while ((input = a37file.ReadLine()) != null)
                {
                    // A line is taken as data if "S2" appears anywhere in it; other lines are
                    // skipped.
                    if (input.IndexOf("S2") != -1)
                    {
                        int numdata = ReadXX(input, 2)-4;
                        int start_addr = Read3XX(input, 4);
                        if (start_addr != readData.end_address)
                        {
                            readData = new csA37Data();
                            readData.dataBuffer = new List<byte>();
                            readData.start_address = start_addr;
                            readData.end_address = start_addr;
                            A37Data.Add(readData);
                        }
                        for (int i = 0; i < numdata; i++)
                        {
                            byte byteData = ReadXX(input, (5 + i) * 2);
                            readData.dataBuffer.Add(byteData);
                            readData.end_address = readData.end_address + 1;
                        }
                    }
                }

                a37file.Close();
                ret = 0;

            }
            catch (Exception)
            {
                // Any parse or IO failure returns -1 and closes the file. Segments that were added
                // before the failure stay in A37DataList.
                if (a37file != null)
                    a37file.Close();
                ret = -1;
            }
            return ret;
        }

        // ParseFile
        //
        // description: parses the input file according to its extension
        // parameter: none
        // return value: 0 (success), -1(fail)
        internal int ParseFile()
        {
            // Both lists are replaced here, so repeated calls do not pile up data from earlier
            // files.
            dataBuffer = new List<byte>();
            A37Data = new List<csA37Data>();

            string ext = Path.GetExtension(FileName);
            // The comparison is case-sensitive, so ".A37" or ".TGZ" falls through to -1.
            if (ext.CompareTo(".a37") == 0)
            {
                return ParseA37File();
            }
            else if (ext.CompareTo(".tgz") == 0)
            {
                return ParseNormalFile();
            }
            return -1;
        }
    }
}
