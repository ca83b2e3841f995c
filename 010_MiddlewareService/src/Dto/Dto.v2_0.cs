// The DTOs live in namespace MiddlewareService. TimeAndWeatherViewModel still imports the
// namespace of an earlier DTO version, which is kept empty so that import compiles.
namespace MiddlewareService.Dto.v2_0
{
}
