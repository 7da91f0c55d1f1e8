/* Stand-in for Windows' Ole32.dll: CoInitializeSecurity, called by Application_Start. */

typedef unsigned int HRESULT;

/* Mono has no COM security to set up; succeed as Windows does on the first call (S_OK). */
HRESULT CoInitializeSecurity(void *pSecDesc, int cAuthSvc, void *asAuthSvc, void *pReserved1,
                             unsigned int dwAuthnLevel, unsigned int dwImpLevel, void *pAuthList,
                             unsigned int dwCapabilities, void *pReserved3)
{
    return 0;
}
