/*
 * Declares an internal class that currently holds no members.
 */
namespace PelraRel._05_Loyihaviy_hujjatlar.Varaq_raqamlash.Services
{
    internal class ParameterWriterService
    {
    }
}
