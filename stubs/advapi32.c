/*
 * Stand-in for the Windows registry API in advapi32.dll, which Linux lacks. Mono loads this
 * library, libadvapi32.so, for "advapi32.dll". It exports the four functions that Win32.cs
 * declares and does no registry work itself: each call goes through Mono's embedding API to the
 * method of the same name in the managed half, Advapi32Stub.dll, which lies next to this library
 * and works on Mono's own Microsoft.Win32.Registry. A key handle is as wide as a pointer, as an
 * HKEY is. The Mono functions resolve from the running mono process, so libmono is not linked.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>

#define ERROR_INVALID_PARAMETER	87

static MonoClass	*stubClass;

/* Loads the managed half from the folder that holds this library. */
static MonoClass *GetStubClass(void)
{
	if(stubClass == NULL)
	{
		Dl_info		info;
		char		path[4096] = "";
		char		*fileName;

		dladdr((void *)GetStubClass, &info);
		strncat(path, info.dli_fname, sizeof(path) - 32);
		fileName = strrchr(path, '/');
		strcpy(fileName != NULL ? fileName + 1 : path, "Advapi32Stub.dll");

		stubClass = mono_class_from_name(mono_assembly_get_image(mono_domain_assembly_open(mono_domain_get(), path)),
			"Stubs", "Advapi32");
	}

	return stubClass;
}

/* Calls the managed method; an exception that it throws answers ERROR_INVALID_PARAMETER. */
static int Invoke(const char *methodName, int argumentCount, void **arguments)
{
	MonoMethod	*method = mono_class_get_method_from_name(GetStubClass(), methodName, argumentCount);
	MonoObject	*exception = NULL;
	MonoObject	*result = mono_runtime_invoke(method, NULL, arguments, &exception);

	if(exception != NULL)
	{
		return ERROR_INVALID_PARAMETER;
	}

	return *(int32_t *)mono_object_unbox(result);
}

int RegOpenKeyEx(intptr_t hKey, const char *lpSubKey, uint32_t ulOptions, uint32_t samDesired, intptr_t *phKey)
{
	void	*arguments[] = { &hKey, &lpSubKey, &ulOptions, &samDesired, &phKey };

	return Invoke("RegOpenKeyEx", 5, arguments);
}

int RegCloseKey(intptr_t hKey)
{
	void	*arguments[] = { &hKey };

	return Invoke("RegCloseKey", 1, arguments);
}

int RegSetValueEx(intptr_t hKey, const char *lpValueName, uint32_t Reserved, uint32_t dwType, const uint8_t *lpData, uint32_t cbData)
{
	void	*arguments[] = { &hKey, &lpValueName, &Reserved, &dwType, &lpData, &cbData };

	return Invoke("RegSetValueEx", 6, arguments);
}

int RegQueryValueEx(intptr_t hKey, const char *lpValueName, uint32_t lpReserved, uint32_t *lpType, uint8_t *lpData, uint32_t *lpcbData)
{
	void	*arguments[] = { &hKey, &lpValueName, &lpReserved, &lpType, &lpData, &lpcbData };

	return Invoke("RegQueryValueEx", 6, arguments);
}
