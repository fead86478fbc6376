/*
 * Names the two environments the infrastructure configuration distinguishes.
 */
namespace EVVETEC.Infrastructure.Config;

public enum AppEnvironment
{
    Development,
    Production
}
