/*
 * BaseCommand variant whose constructor takes the transport command type, so each subclass
 * constructor can pick it.
 */
using Core;
using Core.Commands.Adapters;

namespace BaseLonPackets.Packets
{
	public abstract class BaseServiceCommand : BaseCommand
	{
		protected BaseServiceCommand(IAddres addres, CommandType type, bool authMode) : base(addres, authMode)
		{
			commandType = type;
		}
	}
}
