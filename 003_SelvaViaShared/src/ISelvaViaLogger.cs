/*
 * A logging sink with two levels, each taking an already formatted message.
 */
namespace SelvaVia.Shared;

public interface ISelvaViaLogger
{
    void Info(string message);
    void Warn(string message);
}
