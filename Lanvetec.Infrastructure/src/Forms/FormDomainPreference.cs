/*
 * Which domain a form leans to, or Ambiguous when unclear.
 */
namespace Lanvetec.Infrastructure.Forms;

public enum FormDomainPreference
{
    Ambiguous,
    PersonalPreferred,
    WorkPreferred,
    HealthPreferred,
}
