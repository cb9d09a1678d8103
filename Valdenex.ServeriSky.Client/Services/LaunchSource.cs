/*
 * Names where a launch came from; Unknown is the zero default.
 */
namespace Valdenex.ServeriSky.Client.Services {
    enum LaunchSource {
        Unknown = 0,
        ConnectionCenter = 1,
        ShellLink = 2,
        TaskbarPin = 3
    }
}
