// Stand-in for the PS2 option board interpreter (Ps2OBInterpreter), the maker's library over the option
// board, a device: it reads the parameters of the plain PAM file that README shows and keeps the board's
// 16-bit registers in memory. The PAM library file is only required to exist.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArchitectureLayer.Architecture;

namespace Ps2OBInterpreter
{
    /// <summary>
    /// Interpreter of the option board's parameters.
    /// </summary>
    public interface IPs2OBInterpreter
    {
        bool InitializePam(string pamFile, string pamDll);

        void FinalizePam();

        bool read_value32(ref uint value, ushort address);

        void write_value32(uint value, ushort address);

        ushort format16(int value, bool signed);

        bool IsSigned(ushort address);

        Parameter.enumType GetParameterType(ushort address);

        int GetNumericalParameterDefaultValue(ushort address);

        int GetNumericalParameterMinValue(ushort address);

        int GetNumericalParameterMaxValue(ushort address);

        Dictionary<int, string> GetParameterPossibleValues(ushort address);

        void ResetToFactorySettings();

        bool EnableConsistency();

        bool DisableConsistency();
    }

    /// <summary>
    /// A parameter of the PAM file.
    /// </summary>
    public class Parameter
    {
        public enum enumType
        {
            simple,
            list,
            bitmap,
            deviceNet,
        }

        public enumType Type;
        public bool Signed;
        public int DefaultValue;
        public int MinValue;
        public int MaxValue;
        public Dictionary<int, string> PossibleValues;
    }

    /// <summary>
    /// The option board interpreter.
    /// </summary>
    public class Ps2OBInterpreter : IPs2OBInterpreter
    {
        private readonly Dictionary<ushort, Parameter> parameters = new Dictionary<ushort, Parameter>();

        private readonly Dictionary<ushort, ushort> registers = new Dictionary<ushort, ushort>();

        private bool consistencyEnabled = true;

        /// <summary>
        /// Constructor: the stand-in tells the kernel nothing.
        /// </summary>
        public Ps2OBInterpreter(Kernel kernel)
        {
        }

        /// <summary>
        /// Loads the PAM file, one parameter a line: address type signed default min max [value=label ...],
        /// and sets the registers to their defaults; false when the library is missing or the file can't be read.
        /// </summary>
        public bool InitializePam(string pamFile, string pamDll)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(pamFile);
            }
            catch (IOException)
            {
                return false;
            }

            if (!File.Exists(pamDll))
            {
                return false;
            }

            foreach (string line in lines.Where(line => line.Trim().Length > 0 && !line.StartsWith("#")))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                this.parameters[ushort.Parse(fields[0])] = new Parameter
                {
                    Type = (Parameter.enumType)Enum.Parse(typeof(Parameter.enumType), fields[1]),
                    Signed = bool.Parse(fields[2]),
                    DefaultValue = int.Parse(fields[3]),
                    MinValue = int.Parse(fields[4]),
                    MaxValue = int.Parse(fields[5]),
                    PossibleValues = fields.Skip(6).Select(pair => pair.Split('=')).ToDictionary(pair => int.Parse(pair[0]), pair => pair[1]),
                };
            }

            this.ResetToFactorySettings();
            return true;
        }

        public void FinalizePam()
        {
            this.parameters.Clear();
            this.registers.Clear();
        }

        /// <summary>
        /// Reads a register, sign-extended for a signed parameter; false when no parameter stands there.
        /// </summary>
        public bool read_value32(ref uint value, ushort address)
        {
            ushort register;
            if (!this.registers.TryGetValue(address, out register))
            {
                return false;
            }

            value = this.parameters[address].Signed ? (uint)(short)register : register;
            return true;
        }

        /// <summary>
        /// Writes the low 16 bits of a value into a register.
        /// </summary>
        public void write_value32(uint value, ushort address)
        {
            this.registers[address] = (ushort)value;
        }

        /// <summary>
        /// Formats a value in 16 bits: two's complement when signed, both ways its low 16 bits.
        /// </summary>
        public ushort format16(int value, bool signed)
        {
            return (ushort)value;
        }

        public bool IsSigned(ushort address)
        {
            return this.parameters[address].Signed;
        }

        public Parameter.enumType GetParameterType(ushort address)
        {
            return this.parameters[address].Type;
        }

        public int GetNumericalParameterDefaultValue(ushort address)
        {
            return this.parameters[address].DefaultValue;
        }

        public int GetNumericalParameterMinValue(ushort address)
        {
            return this.parameters[address].MinValue;
        }

        public int GetNumericalParameterMaxValue(ushort address)
        {
            return this.parameters[address].MaxValue;
        }

        public Dictionary<int, string> GetParameterPossibleValues(ushort address)
        {
            return this.parameters[address].PossibleValues;
        }

        /// <summary>
        /// Sets every register to its parameter's default value.
        /// </summary>
        public void ResetToFactorySettings()
        {
            foreach (KeyValuePair<ushort, Parameter> parameter in this.parameters)
            {
                this.registers[parameter.Key] = (ushort)parameter.Value.DefaultValue;
            }
        }

        /// <summary>
        /// Turns consistency on; true when a cycle was done: it was off.
        /// </summary>
        public bool EnableConsistency()
        {
            bool done = !this.consistencyEnabled;
            this.consistencyEnabled = true;
            return done;
        }

        /// <summary>
        /// Turns consistency off; true when a cycle was done: it was on.
        /// </summary>
        public bool DisableConsistency()
        {
            bool done = this.consistencyEnabled;
            this.consistencyEnabled = false;
            return done;
        }
    }
}
