/*
 * Stand-in for the CMS that loads the plug-in, started as: dotnet run --project stubs/Host -- --urls http://127.0.0.1:5080 --admin-password PW
 * (options --data DIR, --lang en, --site-name NAME).
 */
NorreRo.Host.MomentsHost.Create(args).Run();
