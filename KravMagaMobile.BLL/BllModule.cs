// Ninject module of the BLL (loaded by kernel.Load("KravMagaMobile.*.dll")) and the BLL's exception.
using System;
using KravMagaMobile.BLL.Services;
using KravMagaMobile.BLL.Services.interfaces;
using Ninject.Modules;

namespace KravMagaMobile.BLL
{
    /// <summary>
    /// Binds each BLL service interface to the concrete service that implements it. No scope is
    /// given, so Ninject's default transient scope applies: each resolution builds a new service,
    /// and with it a new KravMagaEntities context from that service's field initializer.
    /// </summary>
    public class BllModule : NinjectModule
    {
        public override void Load()
        {
            Bind<IAuth>().To<AuthService>();
            Bind<IUsers>().To<UsersService>();
            Bind<ICountries>().To<CountriesService>();
            Bind<ITests>().To<TestsService>();
            Bind<IStudents>().To<StudentsService>();
            Bind<IGroups>().To<GroupsService>();
            Bind<IAttendance>().To<AttendanceService>();
        }
    }
}

namespace KravMagaMobile.BLL.Exceptions
{
    /// <summary>
    /// Thrown by TestsService when no km_tests row has the requested id; the message names that id.
    /// </summary>
    public class ItemNotFoundException : Exception
    {
        public ItemNotFoundException(string message) : base(message)
        {
        }
    }
}
