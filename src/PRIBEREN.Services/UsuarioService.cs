/*
 * Declares an empty user service with only a parameterless constructor and no members.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using PRIBEREN.Services.Seguridad;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;
public class UsuarioService
{
    public UsuarioService() { }
}
