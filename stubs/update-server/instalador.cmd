@rem Stand-in del instalador que nombra version.json: no instala nada, solo lo dice.
@echo Instalador de prueba: no se instalo nada.
@pause
