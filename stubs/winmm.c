/*
 * Remplaçant de winmm.dll pour Linux (stand-in, pas la vraie bibliothèque de Windows) :
 * les six appels waveOut* que fait SortieAudio, et rien d'autre. Il n'y a pas de
 * périphérique son : le format est accepté, un tampon écrit est aussitôt marqué joué
 * (WHDR_DONE) et, quand la variable d'environnement WINMM_FICHIER nomme un fichier,
 * le PCM reçu y est ajouté, pour mesurer ce que la radio a joué.
 * Construit par tests/QuizAmstrad.Tests.csproj en libwinmm.dll.so.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2

typedef struct
{
    char *donnees;
    uint32_t taille;
    uint32_t enregistres;
    uintptr_t utilisateur;
    uint32_t drapeaux;
    uint32_t boucles;
    void *suivant;
    uintptr_t reserve;
} EnTete;

typedef struct
{
    FILE *fichier;
} Sortie;

int waveOutOpen(Sortie **sortie, int peripherique, const void *format,
                void *evenement, void *instance, int options)
{
    const char *nom = getenv("WINMM_FICHIER");
    *sortie = calloc(1, sizeof(Sortie));
    if (*sortie == NULL)
        return 7; /* MMSYSERR_NOMEM */
    if (nom != NULL && *nom != '\0')
        (*sortie)->fichier = fopen(nom, "ab");
    return 0;
}

int waveOutPrepareHeader(Sortie *sortie, EnTete *enTete, int taille)
{
    enTete->drapeaux |= WHDR_PREPARED;
    return 0;
}

int waveOutUnprepareHeader(Sortie *sortie, EnTete *enTete, int taille)
{
    enTete->drapeaux &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(Sortie *sortie, EnTete *enTete, int taille)
{
    if (sortie->fichier != NULL)
    {
        fwrite(enTete->donnees, 1, enTete->taille, sortie->fichier);
        fflush(sortie->fichier);
    }
    enTete->drapeaux |= WHDR_DONE;
    return 0;
}

int waveOutReset(Sortie *sortie)
{
    return 0;
}

int waveOutClose(Sortie *sortie)
{
    if (sortie->fichier != NULL)
        fclose(sortie->fichier);
    free(sortie);
    return 0;
}
