/*
 * Two notice icons; Cpu is the enum's default value.
 */
namespace EvdeVio.Chat;

public enum ChatSystemNoticeIcon
{
    Cpu,
    Compass,
}
