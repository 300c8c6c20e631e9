/*
 * Reads and writes calibration coefficients on a device over Modbus, two steps per coefficient:
 * first its access code, packed from its AccessCode fields, is written to register 0xF0B0, then
 * its value is read from or written to register 0xF0B2 as a 32-bit float. The five public methods
 * walk a parameter list and differ only in which value they move: read-back with backup, restore
 * from backup, defaults, current value, or plain read-back. Each parameter must be a
 * CalibrationCoefficient whose AccessRule is a ContainerSystemParameter. The first failure ends
 * the loop with a CalibrationServiceException carrying the coefficient name, and parameters
 * handled before it keep their new values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Calibration.Configuration.CalibrationTree;
using Calibration.Configuration.CalibrationTree.Base;
using Calibration.Configuration.CalibrationTree.ContainerSystem;
using Calibration.Configuration.Communications;
using Calibration.Configuration.DataTypes;
using CalibrationUtilityTool.CommonObject;
using CalibrationUtilityTool.CommonObject.Communication;
using CalibrationUtilityTool.CommonObject.Exceptions;
using CalibrationUtilityTool.Services.Interfaces;

namespace CalibrationUtilityTool.Services
{
	public class ContainerSystemCalibrationService : ICalibrationCoefficientsService
	{
		/// <summary>
		/// Selects which coefficient the value register refers to; it is written with the packed
		/// access code before every read or write.
		/// </summary>
		public static readonly ushort CalibrationAccessRegister = 0xF0B0; //61616
		/// <summary>
		/// Holds the selected coefficient as a float32 spread over two 16-bit registers, hence
		/// Length 2 wherever it is used.
		/// </summary>
		public static readonly ushort CalibrationValueRegister = 0xF0B2; //61618

		private Device Device { get; }

		public ContainerSystemCalibrationService(Device device)
		{
			Device = device;
		}

		public async Task BackupDataAsync(IEnumerable<Parameter> parameters)
		{
			foreach(var parameter in parameters)
			{
				try
				{
					// A parameter that is not a CalibrationCoefficient gives null here and fails
					// inside ReadParameterAsync, and an AccessRule of another type fails the cast;
					// the catch below turns both into CalibrationServiceException.
					var containerSystemParameter = (ContainerSystemParameter) ((parameter as CalibrationCoefficient)?.AccessRule);
					await ReadParameterAsync(containerSystemParameter);
					parameter.Value       = containerSystemParameter?.Value;
					// Backup is taken from the value just read from the device, so
					// RestoreDataAsync later writes back exactly this reading.
					parameter.BackupValue = parameter.Value;
				}
				catch (Exception)
				{
					// The inner exception is dropped; only the coefficient name, null for a
					// non-coefficient, reaches the caller.
					throw new CalibrationServiceException((parameter as CalibrationCoefficient)?.Name);
				}
			}
		}

		public async Task RestoreDataAsync(IEnumerable<Parameter> parameters)
		{
			foreach (var parameter in parameters)
			{
				try
				{
					((ContainerSystemParameter) ((parameter as CalibrationCoefficient)?.AccessRule)).Value = parameter.BackupValue;
					// Value is updated before the write, so after a failed write it already shows
					// the backup although the device may still hold the old value.
					parameter.Value = parameter.BackupValue;
					await WriteParameterAsync((ContainerSystemParameter)((parameter as CalibrationCoefficient)?.AccessRule));
				}
				catch (Exception)
				{
					throw new CalibrationServiceException((parameter as CalibrationCoefficient)?.Name);
				}
			}
		}

		public async Task InitializeAsync(IEnumerable<Parameter> parameters)
		{
			foreach (var parameter in parameters)
			{
				try
				{
					((ContainerSystemParameter) ((parameter as CalibrationCoefficient)?.AccessRule)).Value = parameter.DefaultValue;
					parameter.Value = parameter.DefaultValue;
					await WriteParameterAsync((ContainerSystemParameter)((parameter as CalibrationCoefficient)?.AccessRule));
				}
				catch (Exception)
				{
					throw new CalibrationServiceException((parameter as CalibrationCoefficient)?.Name);
				}
			}
		}

		public async Task SetDataAsync(IEnumerable<Parameter> parameters)
		{
			foreach (var parameter in parameters)
			{
				try
				{
					((ContainerSystemParameter)((parameter as CalibrationCoefficient)?.AccessRule)).Value = parameter.Value;
					// WasSet is marked only when this write returns without throwing.
					await WriteParameterAsync((ContainerSystemParameter)((parameter as CalibrationCoefficient)?.AccessRule));
					((CalibrationCoefficient) parameter).WasSet = true;
				}
				catch (Exception)
				{
					throw new CalibrationServiceException((parameter as CalibrationCoefficient)?.Name);
				}
			}
		}

		public async Task ReadDataAsync(IEnumerable<Parameter> parameters)
		{
			foreach (var parameter in parameters)
			{
				try
				{
					var containerSystemParameter = (ContainerSystemParameter) ((parameter as CalibrationCoefficient)?.AccessRule);
					await ReadParameterAsync(containerSystemParameter);
					// Unlike BackupDataAsync, BackupValue is left unchanged.
					parameter.Value = containerSystemParameter?.Value;
				}
				catch (Exception)
				{
					throw new CalibrationServiceException((parameter as CalibrationCoefficient)?.Name);
				}
			}
		}

		private async Task ReadParameterAsync(ContainerSystemParameter containerSystemParameter)
		{
			//записать параметр доступа
			var accessParameter = GetAccessParameter(containerSystemParameter.AccessParameter.AccessCode);

			// A new parameter is built per call; reading two output registers yields the float for
			// the selected coefficient.
			var valueParameter = CreateDefaultParameter();
			valueParameter.ValueType                                                       = ConfigValueType.float32_T.ToString();
			((ModbusCommunication)valueParameter.Communication).ModbusReadCommand          = ModbusReadCommand.ReadOutputRegisters;
			((ModbusCommunication)valueParameter.Communication).Register                   = CalibrationValueRegister;
			((ModbusCommunication)valueParameter.Communication).Length                     = 2u;

			// The access write is awaited before the read, so the coefficient is selected before
			// the value register is read.
			var accessResult = await Device.WriteParameters(new[] {accessParameter});
			// Any status but Ok is a failure: the value register would still serve another
			// coefficient.
			if (accessResult.Status != ReadWriteStatus.Ok)
			{
				throw new Exception("Access parameter write error");
			}

			var valueResult = await Device.ReadParameters(new[] {valueParameter});
			// An empty result (no answer) or a null value (the read was refused) is a failure.
			if (!valueResult.Any() || valueResult.First().Value == null)
			{
				throw new Exception("Value parameter read error");
			}

			// The float32 read is widened to the double kept on the ContainerSystemParameter.
			containerSystemParameter.Value = Convert.ToDouble(valueResult.First().Value);
		}

		private async Task WriteParameterAsync(ContainerSystemParameter containerSystemParameter)
		{
			//записать параметр доступа
			var accessParameter = GetAccessParameter(containerSystemParameter.AccessParameter.AccessCode);

			//записать значение
			var valueParameter = CreateDefaultParameter();
			valueParameter.ValueType                                                       = ConfigValueType.float32_T.ToString();
			// The value is turned into text, commas become dots, and the text is parsed
			// invariantly, so "1,5" from a comma-decimal culture still gives 1.5; precision is
			// narrowed to float, and unparsable text throws, which the callers wrap.
			valueParameter.Value                                                           = float.Parse(containerSystemParameter.Value.ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
			((ModbusCommunication)valueParameter.Communication).ModbusReadCommand          = ModbusReadCommand.ReadOutputRegisters;
			((ModbusCommunication)valueParameter.Communication).ModbusWriteCommand         = ModbusWriteCommand.PresetMultipleRegisters;
			((ModbusCommunication)valueParameter.Communication).Register                   = CalibrationValueRegister;
			((ModbusCommunication)valueParameter.Communication).Length                     = 2u;

			// If selecting the coefficient fails, the value write is never sent.
			var accessResult = await Device.WriteParameters(new [] {accessParameter});
			if(accessResult.Status != ReadWriteStatus.Ok)
			{
				throw new Exception("Access parameter write error");
			}

			var valueResult = await Device.WriteParameters(new[] { valueParameter });
			if (valueResult.Status != ReadWriteStatus.Ok)
			{
				throw new Exception("Value parameter write error");
			}
		}

		/// <summary>
		/// Builds a writable uint16 parameter aimed at the access register and holding the packed
		/// code.
		/// </summary>
		private Parameter GetAccessParameter(AccessCode accessCode)
		{
			var accessParameter = CreateDefaultParameter();
			accessParameter.ValueType                                              = ConfigValueType.uint16_T.ToString();
			accessParameter.Value                                                  = Convert.ToUInt32(GetAccessCode(accessCode));
			((ModbusCommunication)accessParameter.Communication).ModbusReadCommand = ModbusReadCommand.ReadOutputRegisters;
			((ModbusCommunication)accessParameter.Communication).ModbusWriteCommand= ModbusWriteCommand.PresetMultipleRegisters;
			((ModbusCommunication)accessParameter.Communication).Register          = CalibrationAccessRegister;
			((ModbusCommunication)accessParameter.Communication).Length            = 2u;
			return accessParameter;
		}

		/// <summary>
		/// Base for every request parameter; callers override ValueType and fill in the Modbus
		/// fields, and a new ModbusCommunication each time keeps settings from carrying over
		/// between calls.
		/// </summary>
		private Parameter CreateDefaultParameter()
		{
			return new Parameter()
			{
				ValueType    = ConfigValueType.uint8_T.ToString(),
				DefaultValue = 0,
				BackupValue  = 0,
				Value        = 0,
				Communication= new ModbusCommunication()
			};
		}

		/// <summary>
		/// Packs Param1 into bits 10-15, Param2 into bits 5-9 and Param3 into bits 0-4 above a
		/// fixed base; for example 1, 2, 3 give 0x13260000 + 0x400 + 0x40 + 0x3 = 0x13260443, and
		/// out-of-range inputs are masked, so Param1 = 64 adds 0.
		/// </summary>
		private static int GetAccessCode(AccessCode accessCode)
		{
			return 0x13260000 + ((accessCode.Param1 & 0b111111) << 10) + 
					((accessCode.Param2 & 0b11111) << 5) + 
					((accessCode.Param3 & 0b11111));
		}
	}
}
